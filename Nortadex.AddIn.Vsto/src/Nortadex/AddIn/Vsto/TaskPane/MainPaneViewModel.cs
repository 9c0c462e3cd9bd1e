/*
 * Backs the workbook task pane, tying the local service (through LocalApiClient) to the open
 * workbook (through ThisAddIn.Instance and WorkbookPdfStore). It lists documents by merging what
 * the service reports with PDFs embedded in the workbook. It imports, embeds, deletes and previews
 * documents, runs OCR and table extraction on a region, searches, and shows logs and environment
 * diagnostics. Every change to bound state goes through RunOnUi, which runs it on the dispatcher
 * captured in the constructor. SetBusy drives the busy overlay, and the same IsBusy flag makes
 * import, OCR and table extraction ignore a second request. _allDocuments is the unsorted master
 * list, and ApplySort copies it into Documents in the chosen order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Nortadex.AddIn.Vsto.Services;

namespace Nortadex.AddIn.Vsto.TaskPane
{
    public class MainPaneViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Client for every call to the local service. It is given once to the constructor and
        /// never replaced.
        /// </summary>
        private readonly LocalApiClient _api;
        /// <summary>
        /// Dispatcher of the thread that built this object. RunOnUi uses it to run each bound-state
        /// change on that thread.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Holds one source per LoadPreviewAsync call. The next call cancels the previous token so
        /// the older preview's page loads stop and leave busy state to the newer load.
        /// </summary>
        private CancellationTokenSource _loadCts;
        private bool _isServiceConnected;
        /// <summary>
        /// Text shown until CheckServiceConnectionAsync or any later operation writes its own
        /// status.
        /// </summary>
        private string _serviceStatus = "Connexion en cours...";
        private bool _isBusy;
        private string _busyMessage = string.Empty;
        /// <summary>
        /// Null means the progress is indeterminate. SetBusy(false) puts it back to null after each
        /// operation.
        /// </summary>
        private double? _progressPercent;
        private string _searchQuery = string.Empty;
        private string _searchStatus = string.Empty;
        /// <summary>
        /// Must equal one of the SortOptions strings, because ApplySort matches exact text. Any
        /// other value falls through to newest first.
        /// </summary>
        private string _selectedSort;
        /// <summary>
        /// Unsorted master list of service documents plus workbook-only orphans. It is changed only
        /// inside RunOnUi, and ApplySort must run after each change so Documents follows it.
        /// </summary>
        private readonly List<DocumentDto> _allDocuments = new List<DocumentDto>();
        /// <summary>
        /// Id of the document in the viewer. OCR and table extraction read it, and it is cleared
        /// only by ClearViewerState.
        /// </summary>
        private string _previewDocumentId;

        #region Onglet Logs

        // Snapshot du dernier rapport de diagnostic environnement (pour l'inclure dans l'export).
        private EnvironmentDiagnosticsReport _lastDiagReport;

        /// <summary>
        /// Rebuilt in full by RefreshLogs each time the filter changes or a refresh is asked for.
        /// </summary>
        public ObservableCollection<LogEntry> LogEntries { get; } = new ObservableCollection<LogEntry>();
        /// <summary>
        /// Filled by RunEnvironmentDiagnosticsAsync. HasDiagChecks is raised by hand after each
        /// fill because a Count change raises no property notification.
        /// </summary>
        public ObservableCollection<DiagnosticCheckResult> DiagChecks { get; } = new ObservableCollection<DiagnosticCheckResult>();

        private string _diagSummary = "";
        /// <summary>
        /// Must match one of LogLevelOptions. Any text other than "ERROR" or "WARN+ERROR" shows
        /// every entry.
        /// </summary>
        private string _selectedLogLevel = "Tous";

        public List<string> LogLevelOptions { get; } = new List<string> { "Tous", "WARN+ERROR", "ERROR" };

        /// <summary>
        /// Recharge la liste des logs depuis AddinLogger selon le filtre actif.
        /// </summary>
        public void RefreshLogs()
        {
            // The filter below is lazy, so it is only evaluated when the UI action enumerates it.
            var all = AddinLogger.GetRecentEntries();
            // For example, with entries INFO, WARN and ERROR, "WARN+ERROR" keeps two of them and
            // "ERROR" keeps one.
            var filtered = _selectedLogLevel switch
            {
                "ERROR" => all.Where(e => e.Level == "ERROR"),
                "WARN+ERROR" => all.Where(e => e.Level == "WARN" || e.Level == "ERROR"),
                _ => all.AsEnumerable() // Tous
            };

            // LogEntries is bound to the view, so it is cleared and refilled on the dispatcher
            // thread.
            RunOnUi(() =>
            {
                LogEntries.Clear();
                foreach (var entry in Enumerable.Reverse(filtered))  // plus récents en haut
                    LogEntries.Add(entry);
            });
        }


        /// <summary>Exporte un bundle diagnostic (ZIP). Appelé depuis la commande ViewModel.</summary>
        public async Task ExportDiagnosticsAsync()
        {
            // Busy is set outside both try blocks, so the outer finally clears it even after the
            // early return in the catch.
            SetBusy(true, "Export diagnostics...");
            try
            {
                try
                {
                    // Null when Excel can't be reached; the exporter receives it as is.
                    var excelVersion = GetExcelVersion();
                    var documentCount = Documents.Count;
                    // The exporter writes the ZIP to its own path. This method copies it to the
                    // user's choice and then deletes the original.
                    var zipPath = await DiagnosticsExporter.ExportAsync(_api, excelVersion, documentCount, _lastDiagReport);

                    // Proposer la sauvegarde via SaveFileDialog
                    string savedPath = null;
                    // RunOnUi uses the synchronous Invoke, so the modal dialog has closed and
                    // savedPath is set before the check below.
                    RunOnUi(() =>
                    {
                        var dlg = new SaveFileDialog
                        {
                            Title = "Enregistrer le bundle diagnostic",
                            FileName = Path.GetFileName(zipPath),
                            DefaultExt = ".zip",
                            Filter = "Archive ZIP (*.zip)|*.zip",
                            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                        };
                        // ShowDialog returns bool?, and only true counts. On cancel savedPath
                        // stays null: nothing is copied, but the temporary ZIP is still deleted.
                        if (dlg.ShowDialog() == true) savedPath = dlg.FileName;
                    });

                    if (savedPath != null)
                    {
                        // overwrite lets the copy replace a file of the same name that the user
                        // picked in the dialog.
                        File.Copy(zipPath, savedPath, overwrite: true);
                        RunOnUi(() => ServiceStatus = "Bundle de diagnostic exporté avec succès.");
                    }

                    // Nettoyer le fichier temporaire
                    try { File.Delete(zipPath); } catch { /* pas grave */ }
                }
                catch (Exception ex)
                {
                    // Any failure in exporting, the dialog or the copy is logged and shown as a
                    // status, and the exception is not rethrown.
                    AddinLogger.Error("ExportDiagnosticsAsync", ex);
                    RunOnUi(() => ServiceStatus = "Impossible d'exporter les diagnostics.");
                    return;
                }
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>Relance le diagnostic environnement à la demande (depuis l'onglet Log).</summary>
        public async Task RunEnvironmentDiagnosticsAsync()
        {
            // There is no catch here, so an exception from the diagnostics service reaches the
            // caller. The finally still clears busy, and _lastDiagReport keeps the previous
            // report.
            SetBusy(true, "Diagnostic environnement en cours...");
            try
            {
                AddinLogger.Log("[DIAG] On-demand diagnostics START");
                var report = await EnvironmentDiagnosticsService.RunAsync(_api);
                // Kept so a later ExportDiagnosticsAsync can put this report in the bundle.
                _lastDiagReport = report;
                RunOnUi(() =>
                {
                    DiagChecks.Clear();
                    foreach (var c in report.Checks) DiagChecks.Add(c);
                    // HasDiagChecks is computed from Count and has no setter, so it must be raised
                    // here after the refill.
                    OnPropertyChanged(nameof(HasDiagChecks));
                    // For example, 2 errors and 1 warning give "2 erreur(s), 1 avert.", and 0
                    // errors with 3 warnings give "OK avec 3 avertissement(s)".
                    DiagSummary = report.ErrorCount > 0
                        ? $"{report.ErrorCount} erreur(s), {report.WarningCount} avert."
                        : report.WarningCount > 0
                            ? $"OK avec {report.WarningCount} avertissement(s)"
                            : "Environnement OK";
                });
                AddinLogger.Log("[DIAG] On-demand diagnostics END");
            }
            finally
            {
                SetBusy(false);
            }
        }

        // Helper : récupère la version Excel si disponible.
        private string GetExcelVersion()
        {
            // The null-conditional covers a missing add-in or application, and the catch covers a
            // COM failure while reading the version.
            try { return ThisAddIn.Instance?.Application?.Version; }
            catch { return null; }
        }

        public string DiagSummary
        {
            get => _diagSummary;
            set { _diagSummary = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Raised only from RunEnvironmentDiagnosticsAsync after DiagChecks is refilled.
        /// </summary>
        public bool HasDiagChecks => DiagChecks.Count > 0;

        public string SelectedLogLevel
        {
            get => _selectedLogLevel;
            set
            {
                // Every assignment rebuilds the list, even one that repeats the same level.
                _selectedLogLevel = value;
                OnPropertyChanged();
                // Rafraîchir l'affichage immédiatement sur le thread UI
                RefreshLogs();
            }
        }

        #endregion

        // ── Preview ─────────────────────────────────────────────────────────────

        public ObservableCollection<PagePreviewItem> Pages { get; }

        private string _previewDocumentName = string.Empty;
        /// <summary>
        /// Set by LoadPreviewAsync before any loading starts, and emptied by ClearViewerState.
        /// </summary>
        public string PreviewDocumentName
        {
            get => _previewDocumentName;
            set { _previewDocumentName = value; OnPropertyChanged(); }
        }

        // Exposé publiquement en lecture seule
        public string PreviewDocumentId => _previewDocumentId;

        private string _extractedZoneText = string.Empty;
        /// <summary>
        /// HasExtractedText is raised as well, because it is derived from this field.
        /// </summary>
        public string ExtractedZoneText
        {
            get => _extractedZoneText;
            set { _extractedZoneText = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasExtractedText)); }
        }

        /// <summary>
        /// ExtractZoneTextAsync always writes non-empty text, a placeholder when nothing was found,
        /// so this turns true after the first extraction.
        /// </summary>
        public bool HasExtractedText => !string.IsNullOrEmpty(_extractedZoneText);

        /// <summary>
        /// Kept current by the CollectionChanged handler attached in the constructor.
        /// </summary>
        public bool HasNoPages => Pages.Count == 0;

        /// <summary>
        /// Must be built on the UI thread, because Dispatcher.CurrentDispatcher returns the
        /// dispatcher of the calling thread, and RunOnUi relies on it.
        /// </summary>
        public MainPaneViewModel(LocalApiClient api)
        {
            _api = api;
            _dispatcher = Dispatcher.CurrentDispatcher;
            Documents = new ObservableCollection<DocumentDto>();
            SearchResults = new ObservableCollection<SearchHitDto>();
            Pages = new ObservableCollection<PagePreviewItem>();
            // ApplySort matches these exact strings. The first one, newest first, is the default.
            SortOptions = new List<string> { "Date ↓", "Date ↑", "Nom A→Z", "Nom Z→A", "Pages ↓", "Pages ↑" };
            _selectedSort = SortOptions[0];

            // Every Clear or Add on Pages re-raises HasNoPages, including the placeholder fill and
            // ClearViewerState.
            Pages.CollectionChanged += (_, __) => OnPropertyChanged(nameof(HasNoPages));

            // Charger les logs au démarrage
            RefreshLogs();
        }

        /// <summary>
        /// Réinitialise l'état busy (utile pour recovery après exception silencieuse).
        /// </summary>
        public void ResetBusyState()
        {
            // Clears the busy flag and message and puts progress back to indeterminate, whatever
            // operation set them.
            SetBusy(false);
        }

        /// <summary>
        /// Marque l'UI en mode occupé avec un message. Wrapping public
        /// des helpers <see cref="SetBusy"/> utilisés par le code interne.
        /// </summary>
        public void BeginOperation(string message)
        {
            // While an outside caller holds busy through this method, ImportPdfAsync,
            // ExtractZoneTextAsync and ExtractTableAsync ignore requests until EndOperation is
            // called.
            SetBusy(true, message);
        }

        /// <summary>Termine l'état occupé et vide le message (= restaure l'UI).</summary>
        public void EndOperation()
        {
            SetBusy(false);
        }

        // ── Properties ──────────────────────────────────────────────────────────

        public string ServiceStatus
        {
            get => _serviceStatus;
            // A single shared status line written by connection checks, imports, embeds, deletes
            // and extractions. The last writer wins.
            set { _serviceStatus = value; OnPropertyChanged(); }
        }

        public bool IsServiceConnected
        {
            get => _isServiceConnected;
            // StatusColor is raised too, because it is derived from this flag.
            set { _isServiceConnected = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusColor)); }
        }

        /// <summary>
        /// Green when connected, red otherwise, as hex color strings for binding.
        /// </summary>
        public string StatusColor => IsServiceConnected ? "#2ECC71" : "#E74C3C";

        public bool IsBusy
        {
            get => _isBusy;
            // IsNotBusy is raised with it so bindings to either flag update together.
            set { _isBusy = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsNotBusy)); }
        }

        public bool IsNotBusy => !_isBusy;

        public string BusyMessage
        {
            get => _busyMessage;
            set { _busyMessage = value; OnPropertyChanged(); }
        }

        /// <summary>Pourcentage de progression de l'import (0-100). Null = indéterminé.</summary>
        public double? ProgressPercent
        {
            get { return _progressPercent; }
            // ProgressValue and IsProgressIndeterminate are both derived from this value, so they
            // are raised with it.
            set { _progressPercent = value; OnPropertyChanged(); OnPropertyChanged(nameof(ProgressValue)); OnPropertyChanged(nameof(IsProgressIndeterminate)); }
        }

        /// <summary>
        /// Falls back to 0 while indeterminate, so a bound progress bar always gets a number.
        /// </summary>
        public double ProgressValue => _progressPercent ?? 0;
        public bool IsProgressIndeterminate => !_progressPercent.HasValue;
        public string SearchQuery
        {
            get => _searchQuery;
            // SearchAsync reads this value. A blank or whitespace query makes SearchAsync do
            // nothing.
            set { _searchQuery = value; OnPropertyChanged(); }
        }

        public string SearchStatus
        {
            get => _searchStatus;
            set { _searchStatus = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Set once in the constructor. Its entries are the keys ApplySort switches on.
        /// </summary>
        public List<string> SortOptions { get; }

        /// <summary>
        /// Documents affichés dans la liste (filtrés + triés).
        /// C'est désormais une <see cref="ObservableCollection{T}"/> mutée
        /// in-place par <see cref="ApplySort"/> (Clear + Add) au lieu d'une
        /// property recréée à chaque tri. Élimine le crash WPF
        /// <see cref="ArgumentNullException"/> dans ItemContainerGenerator.Add
        /// (recyclage de containers Counter/Status qui se désynchronisait
        /// d'avec le ListBox ItemsSource lors d'un re-assignment de la
        /// propriété publique).
        /// </summary>
        public ObservableCollection<DocumentDto> Documents { get; }

        /// <summary>
        /// Cleared and refilled by each SearchAsync that reaches the service.
        /// </summary>
        public ObservableCollection<SearchHitDto> SearchResults { get; }

        public string SelectedSort
        {
            get => _selectedSort;
            // Re-sorts at once on each assignment. Because ApplySort mutates the bound Documents,
            // this setter must be called on the UI thread.
            set { _selectedSort = value; OnPropertyChanged(); ApplySort(); }
        }

        // ── Operations ──────────────────────────────────────────────────────────

        public async Task CheckServiceConnectionAsync()
        {
            // The result decides both the status shown below and whether the document list is
            // reloaded.
            var alive = await _api.IsServiceAliveAsync();
            RunOnUi(() =>
            {
                IsServiceConnected = alive;
                ServiceStatus = alive ? "Service connecté" : "Le service local ne répond pas. Lancez Nortadex.Service.exe et réessayez.";
            });

            // When the service is down the document list is left as it was.
            if (alive)
                await RefreshDocumentsAsync();
        }

        public async Task RefreshDocumentsAsync()
        {
            AddinLogger.Info("RefreshDocumentsAsync START");

            DocumentDto[] serviceDocs;
            try
            {
                // On an exception the error is only logged, and the current list, status and
                // connection flag are kept.
                serviceDocs = await _api.GetDocumentsAsync();
            }
            catch (Exception ex)
            {
                AddinLogger.LogException("GetDocumentsAsync", ex);
                return;
            }

            // A null answer also leaves the list unchanged, without touching the connection state.
            if (serviceDocs == null)
            {
                AddinLogger.Info("RefreshDocumentsAsync: GetDocumentsAsync returned null");
                return;
            }

            AddinLogger.Info($"RefreshDocumentsAsync: serviceCount={serviceDocs.Length}");

            // Marquer les docs du service comme intégrés si présents dans le classeur
            foreach (var doc in serviceDocs)
                doc.IsEmbedded = ThisAddIn.Instance?.IsDocumentEmbedded(doc.Id) ?? false;

            // Fusionner avec les PDFs embarqués qui n'existent plus dans le service
            // (orphelins : fichier supprimé mais contenu conservé dans le classeur)
            var embeddedDocs = ThisAddIn.Instance?.GetEmbeddedDocs() ?? new List<(string, string)>();
            // Ids the service knows. For example, with service documents A and B and embedded
            // documents B and C, only C is added below, so B is not listed twice.
            var serviceIds = new HashSet<string>(serviceDocs.Select(d => d.Id));
            // Orphans get ImportedAt at MinValue, so they sort last under "Date ↓" and first under
            // "Date ↑". A PageCount of 0 makes LoadPreviewAsync start from one placeholder page.
            var embeddedOnly = embeddedDocs
                .Where(e => !serviceIds.Contains(e.DocId))
                .Select(e => new DocumentDto
                {
                    Id = e.DocId,
                    FileName = e.FileName,
                    IsEmbedded = true,
                    ImportedAt = DateTime.MinValue,
                    PageCount = 0
                })
                .ToArray();

            if (embeddedOnly.Length > 0)
                AddinLogger.Info($"RefreshDocumentsAsync: embeddedOnlyCount={embeddedOnly.Length}");

            // Service documents come first, but the order doesn't matter because ApplySort
            // reorders the list.
            var allDocs = serviceDocs.Concat(embeddedOnly).ToArray();

            RunOnUi(() =>
            {
                // A successful fetch is taken as proof the service is reachable, even if
                // CheckServiceConnectionAsync said otherwise earlier. A status set while already
                // connected (the result of an import or embed) is kept.
                if (!IsServiceConnected) ServiceStatus = "Service connecté";
                // Set after the status check above, so the check still sees the old value.
                IsServiceConnected = true;

                // The master list is replaced in place, and ApplySort then mirrors it into
                // Documents.
                _allDocuments.Clear();
                _allDocuments.AddRange(allDocs);
                ApplySort();

                AddinLogger.Info($"RefreshDocumentsAsync END | finalCollectionCount={_allDocuments.Count}");
            });
        }

        /// <summary>
        /// doc.IsEmbedded picks the direction. Embedded documents are taken out of the workbook,
        /// and others are moved from the service into it.
        /// </summary>
        public async Task ToggleEmbedAsync(DocumentDto doc)
        {
            // Before the workbook copy is removed, a service copy deleted after the embed is
            // restored from the workbook, so the PDF is never lost. The refresh at the end
            // rebuilds the list from the service plus what remains embedded.
            if (doc.IsEmbedded)
            {
                // A null answer means the service no longer holds this id.
                bool onService = await _api.GetDocumentByIdAsync(doc.Id) != null;
                // The workbook bytes are read only when the service lacks the document, since
                // otherwise no upload is needed.
                var bytes = onService ? null : ThisAddIn.Instance?.GetEmbeddedPdfBytes(doc.Id);
                if (bytes != null)
                    onService = await _api.ImportDocumentFromBytesAsync(bytes, doc.FileName, doc.Id) != null;
                // When the document is neither on the service nor restored, the workbook copy is
                // kept and only a status is shown.
                if (onService)
                {
                    ThisAddIn.Instance?.RemovePdfFromWorkbook(doc.Id);
                    RunOnUi(() => ServiceStatus = $"{doc.FileName} retiré du classeur");
                }
                else
                    RunOnUi(() => ServiceStatus = $"{doc.FileName} n'est pas sur le service : il reste dans le classeur.");
            }
            else
            {
                // Only this direction shows the busy overlay.
                SetBusy(true, $"Intégration de {doc.FileName}...");
                try
                {
                    // Downloads the service copy that is about to be embedded.
                    var bytes = await _api.GetDocumentBytesAsync(doc.Id);
                    if (bytes == null)
                    {
                        AddinLogger.Error($"ToggleEmbedAsync({doc.Id}): GetDocumentBytesAsync returned null");
                        RunOnUi(() => ServiceStatus = "Impossible d'intégrer le document dans le classeur.");
                    }
                    else
                    {
                        // ✅ Le service n'est plus la copie maîtresse dès que le PDF est intégré au classeur.
                        var wb = GetWorkbookForEmbed();
                        // The && stops EmbedPdf from running when there is no active workbook.
                        // Either way, a failure leads to the branch that keeps the service copy.
                        if (wb != null && WorkbookPdfStore.EmbedPdf(wb, doc.Id, doc.FileName, bytes))
                        {
                            // The service copy is deleted only after EmbedPdf reports success.
                            // Once it is gone, the refresh below lists the document as a
                            // workbook-only orphan.
                            await _api.DeleteDocumentAsync(doc.Id);
                            RunOnUi(() => ServiceStatus = $"{doc.FileName} intégré dans le classeur");
                        }
                        else
                        {
                            // Embed échoué : NE PAS supprimer la copie service (le PDF est encore ici).
                            AddinLogger.Error($"ToggleEmbedAsync({doc.Id}): EmbedPdf KO — copie service conservée");
                            RunOnUi(() => ServiceStatus = "Impossible d'intégrer le document dans le classeur.");
                        }
                    }
                }
                finally { SetBusy(false); }
            }
            // Runs after both branches, so the list reflects the outcome of whichever path ran.
            await RefreshDocumentsAsync();
        }

        /// <summary>Retourne le classeur actif. Null si indisponible.</summary>
        private Microsoft.Office.Interop.Excel.Workbook GetWorkbookForEmbed()
        {
            // A COM failure, or a missing add-in or application, gives null, and the caller then
            // takes the embed-failure branch.
            try
            {
                return ThisAddIn.Instance?.Application?.ActiveWorkbook;
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs an import in this order: upload, refresh, poll until done, embed the local file in
        /// the workbook, delete the service copy, then refresh. A failed step keeps whatever copy
        /// still exists.
        /// </summary>
        public async Task ImportPdfAsync(string filePath)
        {
            // Guard idempotence : un Import PDF deja en cours = robot ou utilisateur clique 2x.
            // Sans guard, les 2 imports s'executent en parallele et entrelacent leurs logs.
            if (IsBusy)
            {
                // Only the file name is logged, not the full path.
                AddinLogger.Info($"[UI] Import ignored because busy=true | {Path.GetFileName(filePath)}");
                return;
            }

            AddinLogger.Info($"[UI] Import START | {Path.GetFileName(filePath)}");
            // The IsBusy check and this SetBusy both run before the first await, so a call that
            // arrives after this point finds IsBusy true.
            SetBusy(true, $"Envoi de {Path.GetFileName(filePath)}...");
            try
            {
                // A null response means the upload failed, and no id exists to poll.
                var response = await _api.ImportDocumentAsync(filePath);

                if (response == null)
                {
                    RunOnUi(() => ServiceStatus = "L'import du fichier PDF a échoué. Vérifiez que le fichier est valide et que le service est actif.");
                    SetBusy(false); // import échoué immédiatement, pas de polling
                    return;
                }

                // ✅ Rafraîchir la liste immédiatement — le document apparaît avec IsProcessing=true
                await RefreshDocumentsAsync();

                // Poll de progression (le busy reste actif pendant que le doc apparaît dans la liste)
                SetBusy(true, "Traitement en cours...");
                // A failed processing is neither embedded nor deleted from the service.
                if (!await PollProgressAsync(response.Id))
                {
                    // A failed import leaves its service copy, and this refresh shows it as the
                    // service now reports it.
                    await RefreshDocumentsAsync();
                    return;
                }

                // ✅ Service = brouillon temporaire.
                // Le classeur embarque immédiatement le PDF, puis le service supprime sa copie.
                bool embedded = ThisAddIn.Instance?.EmbedPdfInWorkbook(
                    response.Id, Path.GetFileName(filePath), filePath) ?? false;

                // The embed reads the original file at filePath, not the bytes held by the
                // service.
                if (embedded)
                {
                    // Embed réussi : supprimer la copie service pour éviter le doublon
                    AddinLogger.Info($"ImportPdfAsync: DELETE service docId={response.Id}");
                    // Runs only after a successful embed, so the PDF always stays in at least one
                    // place.
                    var deleted = await _api.DeleteDocumentAsync(response.Id);
                    AddinLogger.Info($"ImportPdfAsync: DELETE service → ok={deleted}");
                    // A leftover service copy is listed by the next refresh from the service and,
                    // because the workbook also holds it, is marked IsEmbedded.
                    if (!deleted)
                        AddinLogger.Error($"ImportPdfAsync: DELETE service a échoué pour {response.Id} — doc reste en service");
                }
                else
                {
                    // Embed échoué : GARDER la copie service pour ne pas perdre le PDF.
                    AddinLogger.Error($"ImportPdfAsync: embed KO pour {response.Id} — copie service conservée");
                }

                // Rafraîchir l'affichage pour refléter l'état final
                await RefreshDocumentsAsync();

                AddinLogger.Info($"[UI] Import END success | {Path.GetFileName(filePath)}");
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Removes a document from the service first. Only if the service accepts does it go on to
        /// clear the workbook copy, the cell links, the list entry and, when shown, the viewer.
        /// </summary>
        public async Task DeleteDocumentAsync(DocumentDto doc)
        {
            SetBusy(true, $"Suppression de {doc.FileName}...");
            try
            {
                AddinLogger.Info($"DeleteDocument: début suppression docId={doc.Id} nom={doc.FileName}");
                // If the service refuses or throws, the workbook, links and list are left
                // untouched.
                var success = await _api.DeleteDocumentAsync(doc.Id);

                if (success)
                {
                    // Nettoyer le classeur AVANT le refresh — sinon GetEmbeddedDocs
                    // reverrait le doc comme "encore là" et le remettrait dans la liste
                    // même supprimé côté service.
                    ThisAddIn.Instance?.RemovePdfFromWorkbook(doc.Id);
                    AddinLogger.Info($"DeleteDocument({doc.Id}): PDF retiré du classeur");

                    // Retirer aussi tout lien de cellule rattaché à ce document
                    // (un lien pointant vers un doc supprimé n'a plus de sens).
                    var removedLinks = ThisAddIn.Instance?.RemoveLinksForDocument(doc.Id) ?? 0;
                    AddinLogger.Info($"DeleteDocument({doc.Id}): {removedLinks} lien(s) cellule supprimé(s)");

                    // Captured before the UI action so the comparison uses the id as it stands
                    // now.
                    bool wasViewing = _previewDocumentId == doc.Id;

                    // Retirer IMMÉDIATEMENT le doc de _allDocuments et appliquer le tri.
                    RunOnUi(() =>
                    {
                        // Removes the entry by id without a full refresh. A missing entry is
                        // skipped, and ApplySort rebuilds Documents either way.
                        var removed = _allDocuments.FirstOrDefault(d => d.Id == doc.Id);
                        if (removed != null) _allDocuments.Remove(removed);
                        ApplySort();
                        // Only the viewer showing this document is cleared. A preview of another
                        // document is kept.
                        if (wasViewing) ClearViewerState();
                    });
                }
                else
                {
                    AddinLogger.Error($"DeleteDocument({doc.Id}) → service a refusé");
                    RunOnUi(() => ServiceStatus = "La suppression du document a échoué.");
                }
            }
            catch (Exception ex)
            {
                AddinLogger.Error($"DeleteDocument({doc.Id}) → exception", ex);
                RunOnUi(() => ServiceStatus = "La suppression du document a échoué.");
            }
            finally { SetBusy(false); }
        }

        /// <summary>Efface l'état visuel du viewer si le doc supprimé est affiché.</summary>
        public void ClearViewerState()
        {
            // The field is written directly, because PreviewDocumentId has no setter, so it is
            // raised by hand at the end.
            _previewDocumentId = null;
            PreviewDocumentName = string.Empty;
            // Clearing Pages also raises HasNoPages through the constructor's handler.
            Pages.Clear();
            OnPropertyChanged(nameof(PreviewDocumentId));
        }

        /// <summary>
        /// Returns false only when the service reports "Failed". Both "Completed" and a null
        /// progress answer return true, so the import goes on to embedding.
        /// </summary>
        private async Task<bool> PollProgressAsync(string documentId)
        {
            // The delay also runs before the first query, so the first status arrives after at
            // least 800 ms.
            const int pollIntervalMs = 800;

            ImportProgressDto progress;
            do
            {
                await Task.Delay(pollIntervalMs);
                progress = await _api.GetImportProgressAsync(documentId);
                // A null answer, such as when no progress is reported any more, is taken as
                // finished with success.
                if (progress == null) return true;

                RunOnUi(() =>
                {
                    // For example, a status message M with 42.6 percent is shown as "M (43%)",
                    // because F0 rounds.
                    BusyMessage = $"{progress.StatusMessage} ({progress.ProgressPercent:F0}%)";
                    ProgressPercent = progress.ProgressPercent; // mise à jour de la barre de progression
                });

                AddinLogger.Info($"[UI] Import PROGRESS {progress.ProgressPercent:F0}% — {progress.StatusMessage}");
            }
            while (progress.Status != "Completed" && progress.Status != "Failed");

            // Any status other than "Completed" or "Failed" has already looped above, so only
            // these two can reach this point.
            if (progress.Status == "Failed")
            {
                AddinLogger.Error($"PollProgress({documentId}) Failed: {progress.ErrorMessage}");
                AddinLogger.Info($"[UI] Import END fail | {progress.ErrorMessage}");
                RunOnUi(() => ServiceStatus = "L'import du fichier PDF a échoué. Vérifiez que le fichier est valide et que le service est actif.");
                return false;
            }
            return true;
        }

        /// <summary>Récupère tous les documents du service (null en cas d'erreur).</summary>
        public async Task<DocumentDto[]> GetAllDocumentsAsync()
        {
            // Exceptions become null, and unlike RefreshDocumentsAsync this leaves the displayed
            // list and the status untouched.
            try { return await _api.GetDocumentsAsync(); }
            catch { return null; }
        }

        /// <summary>
        /// Charge les métadonnées de pages du document sans télécharger les images —
        /// les vignettes se chargent une par une en arrière-plan (parallélisme limité à 3).
        /// </summary>
        public async Task LoadPreviewAsync(DocumentDto doc, int scrollToPage = 1)
        {
            // Returns before any state change, so the current preview and busy state stay as they
            // are.
            if (doc == null)
            {
                AddinLogger.Info("LoadPreviewAsync: doc null — abandon");
                return;
            }

            AddinLogger.Info($"[UI] Preview START | docId={doc.Id} | name={doc.FileName} | pages={doc.PageCount} | busy={IsBusy}");

            // 1. Annuler toute charge en cours
            _loadCts?.Cancel();
            AddinLogger.Info("[UI] Preview cancelled previous request");
            // After this replacement, a new call cancels this source. Its page tasks then stop,
            // and its finally skips SetBusy(false), leaving busy state to the newer load.
            _loadCts = new CancellationTokenSource();
            // The local token keeps every later check tied to this call, even after _loadCts is
            // replaced.
            var ct = _loadCts.Token;

            // 2. Feedback visuel immédiat (avant tout calcul)
            SetBusy(true, $"Chargement de {doc.FileName}...");
            // Set before the restore, so the id and name stay set even when the restore below
            // returns early.
            _previewDocumentId = doc.Id;
            PreviewDocumentName = doc.FileName;

            try
            {
                // For example, a workbook-only orphan with PageCount 0 starts with 1 placeholder
                // until a restore reports the real count.
                int totalPages = doc.PageCount > 0 ? doc.PageCount : 1;

                // 3. Restauration du document embarqué si supprimé du service
                // (apparaît dans la liste mais le service ne le connaît plus)
                bool needsRestore = doc.IsEmbedded;
                AddinLogger.Info($"[UI] Preview | IsEmbedded={doc.IsEmbedded} | needsRestore={needsRestore} | pageCount={totalPages}");
                // Every embedded document is reimported from the workbook bytes, including one the
                // service still holds.
                if (needsRestore)
                {
                    var bytes = ThisAddIn.Instance?.GetEmbeddedPdfBytes(doc.Id);
                    if (bytes != null)
                    {
                        AddinLogger.Info($"[UI] Preview restauration depuis classeur | docId={doc.Id}");
                        // Passing doc.Id keeps the restored service copy under the same id used
                        // for page images, OCR and links.
                        var restored = await _api.ImportDocumentFromBytesAsync(bytes, doc.FileName, doc.Id);
                        if (restored != null)
                        {
                            var restoredDoc = await _api.GetDocumentByIdAsync(restored.Id);
                            // Only a positive count replaces totalPages, so it never drops below
                            // 1.
                            if (restoredDoc != null && restoredDoc.PageCount > 0)
                            {
                                totalPages = restoredDoc.PageCount;
                                AddinLogger.Info($"[UI] Preview pageCount après restauration = {totalPages}");
                            }
                        }
                        else
                        {
                            AddinLogger.Error($"[UI] Preview restauration KO — ImportDocumentFromBytes null | docId={doc.Id}");
                            RunOnUi(() => ServiceStatus = "Impossible de restaurer le document depuis le classeur. Le fichier est peut-être corrompu.");
                            // This return is inside the try, so the finally still clears busy
                            // unless a newer preview has cancelled this one.
                            return;
                        }
                    }
                    else
                    {
                        AddinLogger.Error($"[UI] Preview restauration KO — bytes null | docId={doc.Id}");
                        RunOnUi(() => ServiceStatus = "Impossible de restaurer le document depuis le classeur. Le fichier est peut-être corrompu.");
                        return;
                    }
                }

                // A newer preview began during the restore. This call leaves Pages and the busy
                // state to that preview.
                if (ct.IsCancellationRequested) return;

                // 4. Créer les placeholders (sans image)
                RunOnUi(() =>
                {
                    Pages.Clear();
                    for (int i = 1; i <= totalPages; i++)
                        Pages.Add(new PagePreviewItem { DocumentId = doc.Id, PageNumber = i });
                });
                AddinLogger.Info($"[UI] Preview placeholders ajoutés | docId={doc.Id} | totalPages={totalPages}");

                // 5. Charger chaque page en arrière-plan (max 3 simultanées).
                var semaphore = new SemaphoreSlim(3, 3);
                // The snapshot gives the loaders a fixed list, even if a newer preview or
                // ClearViewerState empties Pages meanwhile.
                var pagesSnapshot = Pages.ToList();
                // Counts only pages whose bitmap decoded. It is used below to spot a preview with
                // no image at all.
                int loadedCount = 0;

                // Select is lazy. Task.WhenAll enumerates it, which starts every lambda at once,
                // and each then waits on the semaphore, so at most three requests run together.
                var tasks = pagesSnapshot.Select(async item =>
                {
                    // This wait sits outside the try. If it is cancelled, the lambda ends without
                    // Release, and the exception surfaces through WhenAll.
                    await semaphore.WaitAsync(ct);
                    try
                    {
                        if (ct.IsCancellationRequested) return;

                        AddinLogger.Info($"[UI] Preview GetPageImage START | docId={item.DocumentId} | p{item.PageNumber}");
                        var imgBytes = await _api.GetPageImageAsync(item.DocumentId, item.PageNumber, 96, ct);
                        // Checked again after the await so images of a superseded document are
                        // never written into its items.
                        if (ct.IsCancellationRequested) return;

                        if (imgBytes != null)
                        {
                            AddinLogger.Info($"[UI] Preview GetPageImage OK | p{item.PageNumber} | {imgBytes.Length} bytes");
                            RunOnUi(() =>
                            {
                                try
                                {
                                    var bmp = new BitmapImage();
                                    bmp.BeginInit();
                                    bmp.StreamSource = new MemoryStream(imgBytes);
                                    // OnLoad makes EndInit read the whole stream, so the bitmap no
                                    // longer needs the MemoryStream afterwards.
                                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                                    bmp.EndInit();
                                    // A frozen bitmap is immutable and can be used from any
                                    // thread.
                                    bmp.Freeze();
                                    item.Image = bmp;
                                    item.IsLoading = false;
                                    Interlocked.Increment(ref loadedCount);
                                }
                                catch (Exception decEx)
                                {
                                    // A decode failure stops the spinner but leaves Image unset
                                    // and the page uncounted.
                                    AddinLogger.Warn($"[UI] Preview BitmapImage decode fail | p{item.PageNumber} | {decEx.Message}");
                                    item.IsLoading = false;
                                }
                            });
                        }
                        else
                        {
                            AddinLogger.Warn($"[UI] Preview GetPageImage null | docId={item.DocumentId} | p{item.PageNumber}");
                            // Only a missing first page changes the shared status. A missing later
                            // page just stops its spinner.
                            if (item.PageNumber == 1)
                                RunOnUi(() =>
                                {
                                    item.IsLoading = false;
                                    ServiceStatus = "Impossible d'afficher le document PDF.";
                                });
                            else
                                RunOnUi(() => item.IsLoading = false);
                        }
                    }
                    catch (OperationCanceledException) { /* normal lors d'un refresh */ }
                    catch (Exception ex)
                    {
                        // A failure on one page is contained here, so the other pages keep
                        // loading.
                        AddinLogger.Warn($"[UI] Preview LoadPage exception | p{item.PageNumber} | {ex.Message}");
                        RunOnUi(() => item.IsLoading = false);
                    }
                    finally { semaphore.Release(); }
                });

                try { await Task.WhenAll(tasks); }
                catch (OperationCanceledException) { /* sortie propre si annulé pendant WhenAll */ }

                // A cancelled load logs nothing and leaves status messages to the newer preview.
                if (!ct.IsCancellationRequested)
                {
                    AddinLogger.Info($"[UI] Preview END | docId={doc.Id} | loaded={loadedCount}/{totalPages}");

                    // totalPages is at least 1 here, so this reduces to no page loaded. For
                    // example, 5 placeholders with no decoded image show the message below.
                    if (loadedCount == 0 && totalPages > 0)
                    {
                        AddinLogger.Error($"[UI] Preview END — 0 pages chargées | docId={doc.Id}");
                        RunOnUi(() => ServiceStatus = "Impossible d'afficher l'aperçu du document.");
                    }
                }
            }
            finally
            {
                // 6. Toujours libérer l'état occupé (évite blocage permanent si exception pendant la preview)
                if (!ct.IsCancellationRequested) SetBusy(false);
            }
        }

        /// <summary>
        /// Extrait le texte d'une zone rectangulaire en coordonnées fractionnaires.
        /// Affiche automatiquement le résultat dans <see cref="ExtractedZoneText"/>.
        /// </summary>
        public async Task<string> ExtractZoneTextAsync(int pageNumber, double x, double y, double w, double h, string profile = "text")
        {
            // With no document in the viewer there is nothing to read, so null is returned without
            // touching busy state.
            if (_previewDocumentId == null) return null;

            // Guard idempotence : une opération déjà en cours → on ignore la 2eme demande.
            if (IsBusy)
            {
                // The request is dropped, not queued.
                AddinLogger.Info("[UI] OCR ignored because busy=true");
                return null;
            }

            AddinLogger.Info($"[UI] OCR START | p{pageNumber} profile={profile}");
            SetBusy(true, "Analyse OCR en cours...");
            try
            {
                var text = await _api.ExtractTextFromRegionAsync(_previewDocumentId, pageNumber, x, y, w, h, profile);
                // A blank result is replaced by a placeholder in the panel only. The caller still
                // gets the raw text, which may be null or blank.
                RunOnUi(() => ExtractedZoneText = string.IsNullOrWhiteSpace(text)
                    ? "(aucun texte dans cette zone)"
                    : text);
                AddinLogger.Info($"[UI] OCR END success | p{pageNumber} → {text?.Length ?? 0} car.");
                return text;
            }
            catch (Exception ex)
            {
                // Both exception types count as a timeout and pick the retry-later message instead
                // of the try-another-zone message.
                var isTimeout = ex is TaskCanceledException ||
                                ex is TimeoutException;
                AddinLogger.Error($"ExtractZoneText | timeout={isTimeout}", ex);
                AddinLogger.Info($"[UI] OCR END fail | timeout={isTimeout}");
                RunOnUi(() => ServiceStatus = isTimeout
                    ? "L'extraction a pris trop de temps. Réessayez."
                    : "L'extraction a échoué. Réessayez sur une autre zone.");
                // Null on failure, the same value as the early exits above, so callers cannot tell
                // the cases apart by result.
                return null;
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Extrait les données d'un tableau dans une région rectangulaire.
        /// </summary>
        public async Task<ExtractTableResultDto> ExtractTableAsync(
            int pageNumber, double x, double y, double w, double h,
            IEnumerable<double> customColBoundaries = null)
        {
            // Same guards as ExtractZoneTextAsync: no document in the viewer, or another operation
            // busy, returns null.
            if (_previewDocumentId == null) return null;

            if (IsBusy)
            {
                AddinLogger.Info("[UI] Table extraction ignored because busy=true");
                return null;
            }

            AddinLogger.Info($"[UI] Table START | p{pageNumber}");
            SetBusy(true, "Extraction du tableau en cours...");
            try
            {
                // customColBoundaries is passed through unchanged and may be null.
                var result = await _api.ExtractTableFromRegionAsync(
                    _previewDocumentId, pageNumber, x, y, w, h, customColBoundaries);
                // The null-conditionals log 0 rows and 0 columns when the service returns no
                // result.
                AddinLogger.Info($"[UI] Table END success | p{pageNumber} → {result?.RowCount ?? 0} lignes × {result?.ColCount ?? 0} colonnes.");
                return result;
            }
            catch (Exception ex)
            {
                AddinLogger.Error("ExtractTable", ex);
                AddinLogger.Info("[UI] Table END fail");
                RunOnUi(() => ServiceStatus = "L'extraction du tableau a échoué.");
                // Unlike OCR, a successful result is not shown here. The caller gets it as the
                // return value.
                return null;
            }
            finally { SetBusy(false); }
        }

        public async Task SearchAsync()
        {
            // A blank query returns before busy is set, and the previous results and status are
            // kept.
            if (string.IsNullOrWhiteSpace(SearchQuery)) return;
            SetBusy(true, "Recherche en cours...");
            try
            {
                SearchResultDto result;
                try
                {
                    result = await _api.SearchAsync(SearchQuery, null, 50);
                    RunOnUi(() =>
                    {
                        // Cleared before filling. A null result, or one with no list, leaves the
                        // list empty and sets the no-result message.
                        SearchResults.Clear();
                        if (result?.Results != null)
                        {
                            foreach (var hit in result.Results) SearchResults.Add(hit);
                            SearchStatus = $"{result.TotalMatches} resultat(s) en {result.SearchDurationMs:F0} ms";
                        }
                        else SearchStatus = "Aucun résultat pour cette recherche.";
                    });
                }
                catch (Exception ex)
                {
                    // Results from an earlier search stay shown when the call throws.
                    AddinLogger.Error("SearchAsync", ex);
                    RunOnUi(() => SearchStatus = "La recherche a échoué. Vérifiez que le service est actif.");
                }
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Mutates the bound Documents, so it must run on the UI thread. Every caller here calls it
        /// from the SelectedSort setter or inside RunOnUi.
        /// </summary>
        private void ApplySort()
        {
            // OrderBy is stable, so ties keep the order of _allDocuments. For example, "Pages ↓"
            // over page counts 3, 0 and 12 yields 12, 3, 0.
            var sorted = _selectedSort switch
            {
                "Date ↑"   => _allDocuments.OrderBy(d => d.ImportedAt),
                "Nom A→Z"  => _allDocuments.OrderBy(d => d.FileName),
                "Nom Z→A"  => _allDocuments.OrderByDescending(d => d.FileName),
                "Pages ↓"  => _allDocuments.OrderByDescending(d => d.PageCount),
                "Pages ↑"  => _allDocuments.OrderBy(d => d.PageCount),
                _           => _allDocuments.OrderByDescending(d => d.ImportedAt)
            };
            // Clear + Add en place : la collection publique reste la même
            // → ListBox ItemsSource ne re-bind jamais → ItemContainerGenerator
            // ne reçoit plus d'Add() avec un item recyclé mal initialisé
            // (qui crashait avec ArgumentNullException côté framework).
            Documents.Clear();
            // sorted is lazy and enumerated only here. It reads _allDocuments, not Documents, so
            // the Clear above does not empty it.
            foreach (var d in sorted) Documents.Add(d);
        }

        /// <summary>
        /// One dispatcher call sets the flag and the message together. The default "" empties the
        /// message when busy ends.
        /// </summary>
        private void SetBusy(bool busy, string message = "") =>
            RunOnUi(() =>
            {
                IsBusy = busy;
                BusyMessage = message;
                // Only a release resets progress, so a SetBusy(true, ...) during an operation
                // keeps the bar's current value.
                if (!busy) ProgressPercent = null; // reset indéterminé uniquement quand on libère
            });

        private void RunOnUi(Action action)
        {
            // On the UI thread the action runs inline. Elsewhere Invoke blocks the caller until
            // the UI thread has run it, so state is updated before the caller goes on.
            if (_dispatcher.CheckAccess())
                action();
            else
                _dispatcher.Invoke(action);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so setters can call this
        /// without arguments.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
