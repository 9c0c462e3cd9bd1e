/*
 * Connects Excel to a local Nortadex service: it writes values, formulas and tables extracted from
 * PDF documents into cells, records a link from each written cell back to its document, page and
 * zone, and colours cells by review status. One WPF MainPane is hosted per Excel window, and the
 * events WindowActivate, SheetSelectionChange and WorkbookBeforeClose keep _mainPane, _taskPane
 * and _activeCellLink pointing at the current window and cell. Links are kept in the workbook
 * through WorkbookLinkStore and are also sent to the service in the background. PDFs can be
 * embedded in the workbook and are re-imported into the service when a workbook opens. On startup
 * the add-in launches the service if it is not responding, then runs diagnostics and a silent
 * update check.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Excel;
using Microsoft.Win32;
using Nortadex.AddIn.Vsto.Ribbon;
using Nortadex.AddIn.Vsto.Services;
using Nortadex.AddIn.Vsto.TaskPane;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms.Integration;
using System.Windows.Threading;
using Excel = Microsoft.Office.Interop.Excel;
using WinForms = System.Windows.Forms;

namespace Nortadex.AddIn.Vsto;

[System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
public sealed partial class ThisAddIn
{
    /// <summary>
    /// Client for the local service; created in ThisAddIn_Startup and disposed in
    /// ThisAddIn_Shutdown, so members that use it assume Startup has run.
    /// </summary>
    private LocalApiClient _api;
    /// <summary>
    /// Set by CreateRibbonExtensibilityObject; every use goes through ?. so calls still work while
    /// it is null.
    /// </summary>
    private AuditRibbon _ribbon;
    /// <summary>
    /// Pane of the window most recently activated or detected; ribbon commands act on it. It is
    /// null when no window has a pane or after its workbook was closed.
    /// </summary>
    private MainPane _mainPane;
    // Pendant l'insertion de tableau on sélectionne la plage, ce qui déclenche
    // OnSheetSelectionChange alors que _activeCellLink est encore null.
    private bool _isInsertingTable;
    // Un panneau Nortadex par fenêtre Excel. La clé = Window.Hwnd.
    // On stocke MainPane et TaskPane ensemble, avec le classeur propriétaire.
    private sealed class PaneContext
    {
        /// <summary>
        /// Task pane wrapping the ElementHost that holds MainPane; disposing it removes the pane
        /// from its window.
        /// </summary>
        public CustomTaskPane TaskPane;
        public MainPane MainPane;
        /// <summary>
        /// Key of the workbook when the pane was created (see TryGetWorkbookKey); used to find the
        /// pane again when that workbook closes.
        /// </summary>
        public string? WorkbookFullName;
    }
    /// <summary>
    /// Maps a window handle to its pane. An entry is added on first activation of a window and
    /// removed when its workbook closes.
    /// </summary>
    private readonly Dictionary<int, PaneContext> _panes = new();
    /// <summary>
    /// Always replaced together with _mainPane, so both refer to the same PaneContext.
    /// </summary>
    private CustomTaskPane _taskPane;
    /// <summary>
    /// Last search hit chosen in the pane; InsertSelectedValue writes its excerpt. It is not
    /// cleared after insertion, so the same hit can be inserted again.
    /// </summary>
    private SearchHitDto _pendingInsert;
    /// <summary>
    /// Read when writing zone text: in Calcul mode a leading "=" is written as a formula and the
    /// link type becomes ZoneNumber.
    /// </summary>
    private ExtractionMode _extractionMode;
    private CellLinkDto _activeCellLink;  // set when selection moves to a Nortadex-inserted cell

    /// <summary>
    /// The pane is captured now, so the refresh after restoring goes to the pane that was current
    /// when the workbook opened, even if the user switches windows during the wait.
    /// </summary>
    private void OnWorkbookOpen(Excel.Workbook wb)
    {
        var targetPane = _mainPane;
        // Fire-and-forget; RestoreEmbeddedPdfsAsync catches and logs its own errors.
        _ = RestoreEmbeddedPdfsAsync(wb, targetPane);
    }

    /// <summary>
    /// Re-imports into the service every PDF embedded in the workbook that the service does not
    /// already know by id, so links in a workbook moved to another machine can resolve their
    /// documents again.
    /// </summary>
    private async Task RestoreEmbeddedPdfsAsync(Excel.Workbook wb, MainPane targetPane)
    {
        try
        {
            var embedded = WorkbookPdfStore.GetEmbeddedDocs(wb);
            // No embedded PDFs means there is nothing to do and no need to wait for the service.
            if (embedded.Count == 0) return;

            // Attendre que le service soit prêt (max 15s)
            bool serviceReady = false;
            // The delay comes before each check, so the first probe happens after 1 s and the
            // method gives up after 15 failed probes, about 15 s.
            for (int retry = 0; retry < 15 && !serviceReady; retry++)
            {
                await Task.Delay(1000);
                serviceReady = await _api.IsServiceAliveAsync();
            }
            if (!serviceReady) return;

            var serverDocs = await _api.GetDocumentsAsync();
            // A null document list counts as empty, so every embedded PDF is then imported.
            var existingIds = new HashSet<string>(serverDocs?.Select(d => d.Id) ?? []);

            int restored = 0;
            foreach (var (docId, fileName) in embedded)
            {
                // Embedded documents are matched by their original id, so one the service already
                // has is never imported twice.
                if (existingIds.Contains(docId)) continue;

                var bytes = WorkbookPdfStore.ExtractPdfBytes(wb, docId);
                if (bytes == null) continue;

                // The embedded id is passed along so the service keeps the same id and existing
                // cell links still match it.
                var result = await _api.ImportDocumentFromBytesAsync(bytes, fileName, docId);
                if (result != null) restored++;
            }

            AddinLogger.Log($"RestoreEmbeddedPdfs: {restored}/{embedded.Count} restaurés");
            // The list is refreshed only when something was actually imported; the call is not
            // awaited.
            if (restored > 0) targetPane?.RefreshDocumentListAsync();
        }
        catch (Exception ex) { AddinLogger.LogException("RestoreEmbeddedPdfsAsync", ex); }
    }

    // ── Beta access ───────────────────────────────────────────────────────────

    private bool _betaAuthenticated;

    /// <summary>
    /// Only an in-memory flag for this session, set by BetaConnect and cleared by BetaDisconnect.
    /// </summary>
    public bool IsBetaConnected() => _betaAuthenticated;

    /// <summary>
    /// Asks BetaAccessService for access and shows the outcome; when it is refused with no message,
    /// nothing is shown.
    /// </summary>
    public void BetaConnect()
    {
        try
        {
            var svc    = new BetaAccessService();
            var result = svc.CheckAccess();
            // If CheckAccess throws, this line is not reached and the previous flag stays, since
            // the catch below swallows the exception with no message or log.
            _betaAuthenticated = result.Authorized;
            _ribbon?.RefreshBetaButton();

            if (result.Authorized)
                System.Windows.MessageBox.Show("Accès bêta validé. Bienvenue !",
                    "Nortadex — Bêta", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            else if (result.Message != null)
                System.Windows.MessageBox.Show(result.Message,
                    "Nortadex — Accès bêta", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Clears the flag first, so the session counts as disconnected even when deleting the cache
    /// file fails.
    /// </summary>
    public void BetaDisconnect()
    {
        _betaAuthenticated = false;
        try
        {
            // The cache file lives under LocalApplicationData\Nortadex\beta_cache.json; deleting
            // it means the next BetaConnect cannot reuse it.
            var cache = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Nortadex", "beta_cache.json");
            if (File.Exists(cache)) File.Delete(cache);
        }
        catch { }
        // Refreshed outside the try so the ribbon always reflects the cleared flag.
        _ribbon?.RefreshBetaButton();
    }

    // ── Auto-update ───────────────────────────────────────────────────────────

    /// <summary>Vérifie si une mise à jour est disponible.</summary>
    /// <param name="silent">true = silencieux (pas de pop-up si à jour).</param>
    public async Task RunUpdateCheckAsync(bool silent)
    {
        try
        {
            // The silent flag only hides the up-to-date and error pop-ups; an available update
            // always leads to the prompt below.
            var result = await UpdateService.CheckForUpdatesAsync();

            switch (result.Status)
            {
                case UpdateStatus.UpToDate:
                    // Version shown with three parts, e.g. 1.4.2 for a local version of 1.4.2.0.
                    if (!silent)
                        System.Windows.MessageBox.Show(
                            $"Nortadex est à jour (version {result.LocalVersion.ToString(3)}).",
                            "Nortadex — Mises à jour",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Information);
                    break;

                case UpdateStatus.ServerUnreachable:
                case UpdateStatus.Error:
                    if (!silent)
                        System.Windows.MessageBox.Show(
                            $"Impossible de vérifier les mises à jour.\n{result.ErrorMessage}",
                            "Nortadex — Mises à jour",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);
                    break;

                case UpdateStatus.UpdateAvailable:
                    await PromptAndInstallUpdateAsync(result);
                    break;
            }
        }
        catch (Exception ex)
        {
            // les checks silencieux ne doivent jamais crasher le startup ; un check manuel affiche l'erreur
            if (!silent)
                System.Windows.MessageBox.Show(
                    $"Impossible de vérifier les mises à jour.\n{ex.Message}",
                    "Nortadex — Mises à jour",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Entry point for the manual ribbon command; async void because the caller cannot await, and
    /// it runs the check with pop-ups enabled.
    /// </summary>
    public async void CheckForUpdatesManuallyAsync()
    {
        await RunUpdateCheckAsync(silent: false);
    }

    /// <summary>
    /// Asks the user, downloads the installer behind a modal progress form, then launches it;
    /// RemoteVersion is expected to be set whenever the status is UpdateAvailable.
    /// </summary>
    private async Task PromptAndInstallUpdateAsync(UpdateCheckResult result)
    {
        var info = result.RemoteVersion!;

        var msg = string.IsNullOrEmpty(info.Message)
            ? $"Une nouvelle version de Nortadex est disponible ({info.Version}).\n\nVoulez-vous la télécharger maintenant ?"
            : $"Nortadex {info.Version} est disponible.\n\n{info.Message}\n\nVoulez-vous installer cette mise à jour ?";

        var title   = info.Mandatory ? "Nortadex — Mise à jour obligatoire" : "Nortadex — Mise à jour disponible";
        // A mandatory update only gets an OK button, so the user cannot decline it; for an
        // optional one, No ends the method.
        var buttons = info.Mandatory ? System.Windows.MessageBoxButton.OK : System.Windows.MessageBoxButton.YesNo;
        var icon    = info.Mandatory ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Question;

        var answer = System.Windows.MessageBox.Show(msg, title, buttons, icon);
        // Only an explicit No on an optional update stops here; the answer to a mandatory prompt
        // is never checked.
        if (!info.Mandatory && answer == System.Windows.MessageBoxResult.No)
            return;

        // ── Download with progress form (Task.Run + ShowDialog) ────
        string? installerPath = null;
        // Written by the background download task and read after ShowDialog returns; the form
        // closing is what orders the two.
        Exception? downloadError = null;
        using var progressForm = new TaskPane.UpdateProgressForm(info.Version);

        // Download progress goes through Progress<int>, which hands each percentage to the context
        // captured when it is created, before the download starts.
        var progress = new System.Progress<int>(pct => progressForm.SetProgress(pct));

        // The download runs off the UI thread while ShowDialog blocks below; each path through the
        // task closes the form, which is what lets ShowDialog return.
        _ = Task.Run(async () =>
        {
            try
            {
                installerPath = await UpdateService.DownloadUpdateAsync(info, progress, progressForm.Cts.Token);
                progressForm.SetCompleteAndClose();
            }
            catch (OperationCanceledException) { progressForm.CloseFromAnyThread(); }
            catch (Exception ex) { downloadError = ex; progressForm.CloseFromAnyThread(); }
        });

        // Blocks until the background task closes the form or the user closes it.
        progressForm.ShowDialog();

        // A cancelled download returns quietly, with no error message and no installer launch.
        if (progressForm.Cts.IsCancellationRequested) return;

        if (downloadError != null)
        {
            System.Windows.MessageBox.Show(
                $"Erreur lors du téléchargement :\n{downloadError.Message}",
                "Nortadex — Erreur", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            return;
        }

        System.Windows.MessageBox.Show(
            "L'installeur va démarrer.\n\nSauvegardez votre travail Excel — l'application va se fermer pendant l'installation.",
            "Nortadex — Installation", System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);

        // installerPath is non-null here because reaching this line means the download task
        // neither failed nor was cancelled.
        try   { UpdateService.LaunchInstaller(installerPath!); }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"Impossible de lancer l'installeur :\n{ex.Message}",
                "Nortadex — Erreur", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    // ── Panes par fenêtre Excel ───────────────────────────────────────────────

    private PaneContext CreatePaneForWindow(Excel.Workbook wb, Excel.Window window)
    {
        // Builds the pane for one Excel window and registers it in _panes under the window handle;
        // returns null on any failure, and callers check for that.
        try
        {
            var hwnd = window.Hwnd;
            var pane = new MainPane(_api);
            // MainPane is a WPF control, so it is placed in an ElementHost inside a WinForms
            // UserControl, the kind of control CustomTaskPanes.Add accepts.
            var host = new ElementHost { Child = pane, Dock = WinForms.DockStyle.Fill };
            var ctrl = new WinForms.UserControl();
            ctrl.Controls.Add(host);

            // Passing the window attaches the task pane to that window only, which is what gives
            // each Excel window its own pane.
            var tp = CustomTaskPanes.Add(ctrl, "Nortadex", window);
            tp.Width   = 360;
            // Created hidden; ToggleTaskPane, OpenImportDialog, FocusSearchBox or
            // SetExtractionMode show it.
            tp.Visible = false;

            var ctx = new PaneContext
            {
                TaskPane         = tp,
                MainPane         = pane,
                WorkbookFullName = TryGetWorkbookKey(wb),
            };
            // Indexer assignment, so a second pane for the same handle replaces the first entry
            // without disposing the old task pane.
            _panes[hwnd] = ctx;

            AddinLogger.Log($"[WIN] Pane created | hwnd={hwnd} | workbook={wb?.Name ?? "?"} | vmHash={pane.ViewModel?.GetHashCode()}");
            return ctx;
        }
        catch (Exception ex)
        {
            AddinLogger.LogException("CreatePaneForWindow", ex);
            return null;
        }
    }

    /// <summary>
    /// Makes the pane of the given window the active one, creating and initializing it on the
    /// window's first activation.
    /// </summary>
    private void SwitchToWindow(Excel.Workbook wb, Excel.Window window)
    {
        try
        {
            var hwnd = window.Hwnd;
            if (!_panes.TryGetValue(hwnd, out var ctx))
            {
                ctx = CreatePaneForWindow(wb, window);
                if (ctx == null) return;
                // Not awaited; the pane loads its data in the background while the window becomes
                // active.
                ctx.MainPane.InitializeAsync();
            }
            else
            {
                AddinLogger.Log($"[WIN] Pane reused | hwnd={hwnd} | workbook={wb?.Name ?? "?"} | vmHash={ctx.MainPane.ViewModel?.GetHashCode()}");
            }

            // All ribbon commands act on these two fields, so switching them is what retargets the
            // commands to the new window.
            _mainPane = ctx.MainPane;
            _taskPane = ctx.TaskPane;
            AddinLogger.Log($"[WIN] WindowActivate | hwnd={hwnd} | workbook={wb?.Name ?? "?"}");
        }
        catch (Exception ex)
        {
            AddinLogger.LogException("SwitchToWindow", ex);
        }
    }

    /// <summary>
    /// Excel raises this for each window activation, including switching between two windows of the
    /// same workbook.
    /// </summary>
    private void OnWindowActivate(Excel.Workbook wb, Excel.Window window) =>
        SwitchToWindow(wb, window);

    /// <summary>
    /// Disposes the panes of the closing workbook and clears the active pane if it was one of them;
    /// the cancel flag is neither read nor set.
    /// </summary>
    private void OnWorkbookBeforeClose(Excel.Workbook wb, ref bool cancel)
    {
        try
        {
            // For an unsaved workbook this is its name, e.g. "Classeur1"; after a first save it
            // becomes the full path, which no longer equals the key stored at pane creation, hence
            // the window-handle match as well.
            var key = TryGetWorkbookKey(wb);
            // Every pane tied to the closing workbook is removed, matched by the key that was
            // stored when the pane was created or by one of the workbook's windows, since saving
            // a new workbook changes its key.
            var hwnds = new HashSet<int>(wb.Windows.Cast<Excel.Window>().Select(w => w.Hwnd));
            // ToList copies the matches so _panes can be modified inside the loop.
            var toRemove = _panes.Where(p => p.Value.WorkbookFullName == key || hwnds.Contains(p.Key)).ToList();
            foreach (var entry in toRemove)
            {
                try { entry.Value.TaskPane.Dispose(); }
                catch (Exception ex) { AddinLogger.LogException("OnWorkbookBeforeClose.Dispose", ex); }
                // The entry is removed even when Dispose threw, so a broken pane is not kept in
                // the map.
                _panes.Remove(entry.Key);
                AddinLogger.Log($"[WIN] Pane disposed | hwnd={entry.Key} | workbook={wb.Name}");
            }

            // If active pane was owned by removed context, null it. SwitchToWindow will
            // re-establish from OnWindowActivate event right after, or panel stays empty
            // if the window this pane belonged to was the one closed.
            if (_mainPane != null && !_panes.Values.Any(p => p.MainPane == _mainPane))
            {
                _mainPane = null;
                _taskPane = null;
                AddinLogger.Log($"[WIN] Active pane cleared after workbook close | workbook={wb.Name}");
            }
        }
        catch (Exception ex) { AddinLogger.LogException("OnWorkbookBeforeClose", ex); }
    }

    // Returns the hwnd of the active Excel window, or 0 if unavailable.
    private int TryGetActiveWindowHwnd()
    {
        // Returns 0 when there is no active window or the COM call fails, e.g. while Excel is
        // closing; 0 is never used as a key lookup by callers that check it.
        try { return Application.ActiveWindow?.Hwnd ?? 0; }
        catch { return 0; }
    }

    // Stable identifier for a workbook across COM calls. Fallback to Name when FullName
    // throws (unsaved workbook: "Classeur1" has FullName = "Classeur1" but can throw after close).
    private static string TryGetWorkbookKey(Excel.Workbook wb)
    {
        // Null and double failure both give "unknown", so all such workbooks share one key.
        if (wb == null) return "unknown";
        try { return wb.FullName; }
        catch
        {
            try { return wb.Name; }
            catch { return "unknown"; }
        }
    }

    /// <summary>
    /// Shows or hides the active window's pane; with no pane it tells the user where the log is
    /// instead.
    /// </summary>
    public void ToggleTaskPane()
    {
        var hwnd = TryGetActiveWindowHwnd();
        AddinLogger.Log($"[WIN] ToggleTaskPane called | hwnd={hwnd} | taskPane={(_taskPane == null ? "NULL" : "OK")} | mainPane={(_mainPane == null ? "NULL" : "OK")}");
        if (_taskPane == null)
        {
            AddinLogger.Log("ERROR: _taskPane is null in ToggleTaskPane");
            WinForms.MessageBox.Show(
                $"Le panneau Nortadex n'a pas pu être initialisé.\n\nConsultez le log :\n{AddinLogger.GetLogPath()}",
                "Nortadex", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
            return;
        }
        try
        {
            _taskPane.Visible = !_taskPane.Visible;
            AddinLogger.Log($"ToggleTaskPane → Visible={_taskPane.Visible}");
            // The connection is refreshed only when the pane becomes visible, not when it is
            // hidden.
            if (_taskPane.Visible) _mainPane?.RefreshConnectionAsync();
        }
        catch (Exception ex)
        {
            AddinLogger.LogException("ToggleTaskPane", ex);
            WinForms.MessageBox.Show(
                $"Erreur ouverture panneau :\n\n{ex.GetType().Name}\n{ex.Message}\n\nLog : {AddinLogger.GetLogPath()}",
                "Nortadex", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Shows the pane if hidden (never hides it), refreshes the service connection and starts the
    /// import flow in the pane.
    /// </summary>
    public void OpenImportDialog()
    {
        var hwnd = TryGetActiveWindowHwnd();
        AddinLogger.Log($"[WIN] OpenImportDialog called | hwnd={hwnd} | taskPane={(_taskPane == null ? "NULL" : "OK")} | mainPane={(_mainPane == null ? "NULL" : "OK")}");
        if (_taskPane == null)
        {
            var msg = $"Le panneau Nortadex n'a pas pu être initialisé.\n\nConsultez le log pour plus de détails :\n{AddinLogger.GetLogPath()}";
            AddinLogger.Log("ERROR: _taskPane is null in OpenImportDialog");
            WinForms.MessageBox.Show(msg, "Nortadex", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
            return;
        }
        try
        {
            AddinLogger.Log("Setting taskPane.Visible = true");
            _taskPane.Visible = true;
            AddinLogger.Log("taskPane.Visible set OK");
            _mainPane?.RefreshConnectionAsync();
            // Both calls are started without awaiting, so the import may begin before the
            // connection refresh finishes.
            _mainPane?.TriggerImportAsync();
        }
        catch (Exception ex)
        {
            AddinLogger.LogException("OpenImportDialog", ex);
            WinForms.MessageBox.Show(
                $"Erreur ouverture panneau :\n\n{ex.GetType().Name}\n{ex.Message}\n\nLog : {AddinLogger.GetLogPath()}",
                "Nortadex", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Error);
        }
    }

    public void FocusSearchBox()
    {
        // Only shows the active pane; nothing else is done here.
        if (_taskPane != null) _taskPane.Visible = true;
    }

    // ── Called from MainPane after InsertValueAndLink ────────────────────────

    public void InsertSelectedValue()
    {
        // Nothing happens until OnSearchResultSelected has stored a hit.
        if (_pendingInsert == null) return;

        // Works only on the active cell; with no active cell (e.g. a chart sheet) nothing is
        // written.
        if (Application.ActiveCell is not Excel.Range cell) return;
        var value = _pendingInsert.Excerpt ?? string.Empty;
        // A COM failure on write returns before a link is created, so no link points at a cell
        // that did not receive the value.
        try { SetCellValueSafe(cell, value); }
        catch (System.Runtime.InteropServices.COMException) { return; }

        // The address expression here must match the one in OnSheetSelectionChange, since that
        // expression builds the lookup key for this link.
        var link = new CellLinkDto
        {
            Id            = Guid.NewGuid().ToString("N"),
            WorkbookId    = Application.ActiveWorkbook?.FullName ?? "unknown",
            SheetName     = (Application.ActiveSheet as Excel.Worksheet)?.Name ?? "Sheet1",
            CellAddress   = cell[Type.Missing, Type.Missing,
                                Excel.XlReferenceStyle.xlA1],
            CellValue     = value,
            DocumentId    = _pendingInsert.DocumentId,
            DocumentName  = _pendingInsert.DocumentName,
            PageNumber    = _pendingInsert.PageNumber,
            FieldType     = "Excerpt"
        };

        // Stores the link in the workbook, makes it the active link and sends it to the service.
        SaveAndBroadcastCellLink(link);
    }

    /// <summary>
    /// Opens the PDF behind the active cell's link; with no link the call does nothing. The work
    /// runs on a thread pool task so the UI is not blocked by the service call.
    /// </summary>
    public void OpenSourceDocument()
    {
        var link = _activeCellLink;
        if (link == null) return;
        // The link is copied to a local before Task.Run, so a selection change during the call
        // does not change which document opens.
        _ = Task.Run(() => OpenSourceDocumentAsync(link));
    }

    private async Task OpenSourceDocumentAsync(CellLinkDto link)
    {
        var doc = await _api.GetDocumentAsync(link.DocumentId);
        // Nothing opens when the service does not know the document or has no stored path for it.
        if (doc == null || string.IsNullOrEmpty(doc.StoredPath)) return;

        var pdfPath = doc.StoredPath;
        var page = link.PageNumber;

        var candidates = new[]
        {
            @"C:\Program Files (x86)\Adobe\Acrobat Reader DC\Reader\AcroRd32.exe",
            @"C:\Program Files\Adobe\Acrobat DC\Acrobat\Acrobat.exe",
            @"C:\Program Files (x86)\Adobe\Reader 11.0\Reader\AcroRd32.exe"
        };
        // The first existing reader path is used and given the page number; the order of the array
        // sets the preference.
        foreach (var exe in candidates)
        {
            if (File.Exists(exe))
            {
                Process.Start(exe,
                    $"/A \"page={page}\" \"{pdfPath}\"");
                return;
            }
        }
        // Fallback: default PDF handler (page arg not supported)
        Process.Start(new ProcessStartInfo(pdfPath)
            { UseShellExecute = true });
    }

    /// <summary>
    /// Writes a formula into the active cell and marks it with the orange zone style; a COM failure
    /// leaves the cell unstyled.
    /// </summary>
    public void UpdateActiveCellFormula(string formula)
    {
        if (Application.ActiveCell is not Excel.Range cell) return;
        try { cell.Formula = formula; }
        catch (System.Runtime.InteropServices.COMException) { return; }
        // XlRgb(255, 228, 196) is 255 + 228·256 + 196·65536 = 12903679 in Excel's BGR order.
        ApplyCellStyle(cell, XlRgb(255, 228, 196), XlRgb(180, 90, 0)); // orange vif — formule
    }

    /// <summary>
    /// Writes text taken from a PDF zone into the active cell, styles it orange and records a link
    /// carrying the zone rectangle, so the zone can later be shown and checked again.
    /// </summary>
    public void InsertZoneTextWithLink(string text, string docId, int page,
        double zoneX, double zoneY, double zoneW, double zoneH, string docName)
    {
        var swTotal = Stopwatch.StartNew();
        AddinLogger.Log("[PERF] ExcelWrite START | operation=InsertZoneTextWithLink");
        // Returns before the first STEP log when there is no active cell, so no END line is logged
        // for that call.
        if (Application.ActiveCell is not Excel.Range cell) return;

        var swValues = Stopwatch.StartNew();
        // Only in Calcul mode is a leading "=" treated as a formula; in any other mode the text is
        // forced to a text cell by SetCellValueSafe.
        if (text.StartsWith("=") && _extractionMode == ExtractionMode.Calcul)
        {
            // If Excel rejects the formula, it is written as text instead; since it starts with
            // "=", SetCellValueSafe then formats the cell as text.
            try { cell.Formula = text; }
            catch (System.Runtime.InteropServices.COMException) { SetCellValueSafe(cell, text); }
        }
        else
        {
            try { SetCellValueSafe(cell, text); }
            catch (System.Runtime.InteropServices.COMException) { swTotal.Stop(); return; }
        }
        swValues.Stop();
        AddinLogger.Log($"[PERF] ExcelWrite STEP | values={swValues.ElapsedMilliseconds}ms");

        var swFormat = Stopwatch.StartNew();
        // Orange vif pour les valeurs extraites d'une zone
        ApplyCellStyle(cell, XlRgb(255, 228, 196), XlRgb(180, 90, 0));
        swFormat.Stop();
        AddinLogger.Log($"[PERF] ExcelWrite STEP | formatting={swFormat.ElapsedMilliseconds}ms");

        var swXml = Stopwatch.StartNew();
        // A zone link always has ZoneW set, which HasLinkWithZone and VerifyActiveCell rely on to
        // allow re-extraction.
        var link = new CellLinkDto
        {
            Id           = Guid.NewGuid().ToString("N"),
            WorkbookId   = Application.ActiveWorkbook?.FullName ?? "unknown",
            SheetName    = (Application.ActiveSheet as Excel.Worksheet)?.Name ?? "Sheet1",
            CellAddress  = cell[Type.Missing, Type.Missing,
                               Excel.XlReferenceStyle.xlA1],
            CellValue    = text,
            DocumentId   = docId,
            DocumentName = docName,
            PageNumber   = page,
            FieldType    = _extractionMode == ExtractionMode.Calcul ? "ZoneNumber" : "ZoneText",
            ZoneX = zoneX, ZoneY = zoneY, ZoneW = zoneW, ZoneH = zoneH
        };

        SaveAndBroadcastCellLink(link);
        swXml.Stop();
        AddinLogger.Log($"[PERF] ExcelWrite STEP | xml={swXml.ElapsedMilliseconds}ms");
        swTotal.Stop();
        AddinLogger.Log($"[PERF] ExcelWrite END | total={swTotal.ElapsedMilliseconds}ms | operation=InsertZoneTextWithLink");
    }

    /// <summary>
    /// Clears a table placed by InsertTableIntoExcel from the active cell: one extra column is
    /// included for the marker cell, e.g. rows 3, cols 4 clears 3 rows by 5 columns.
    /// </summary>
    public void ClearTableRange(int rows, int cols)
    {
        if (rows <= 0 || cols <= 0) return;
        if (Application.ActiveCell is not Excel.Range topLeft) return;
        try { topLeft.get_Resize(rows, cols + 1).Clear(); }
        catch { }
    }

    /// <summary>
    /// Writes a grid of strings as a table: the active cell gets the "⚙ Tableau" marker and the
    /// data starts one column to its right; e.g. a 2×3 grid with B2 active puts the marker in B2,
    /// the data in C2:E3 and selects B2:E3.
    /// </summary>
    public void InsertTableIntoExcel(string[][] grid,
        string docId = null, int pageNumber = 0,
        double zoneX = 0, double zoneY = 0, double zoneW = 0, double zoneH = 0,
        string docName = null)
    {
        // An empty or null grid writes nothing, not even the marker.
        if (grid == null || grid.Length == 0) return;
        var swTotal = Stopwatch.StartNew();
        AddinLogger.Log("[PERF] ExcelWrite START | operation=InsertTableIntoExcel");
        if (Application.ActiveCell is not Excel.Range topLeft) return;

        var swPrep = Stopwatch.StartNew();
        var rows     = grid.Length;
        // The widest row sets the column count; shorter or null rows leave null entries in values,
        // which Excel writes as empty cells.
        var cols     = grid.Max(row => row?.Length ?? 0);
        var values   = new object[rows, cols];
        // Positions of text cells starting with =, + or @; they get a text format before the
        // values are written so Excel does not read them as formulas.
        var riskyEq  = new List<(int r, int c)>(); // = + @ trigger Excel formula detection

        for (int r = 0; r < rows; r++)
        for (int c = 0; c < (grid[r]?.Length ?? 0); c++)
        {
            var cell = grid[r][c] ?? string.Empty;
            // Numbers are parsed with the invariant culture so that they land as numbers, not
            // text. A cell like "1,234.5" becomes 1234.5 whatever the user's locale is, and a
            // decimal comma with no dot, as in "1234,56", is read as the decimal mark.
            if (double.TryParse(System.Text.RegularExpressions.Regex.IsMatch(cell, @"^[^.]*,\d{1,2}$") ? cell.Replace(",", ".") : cell,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture, out var num))
                values[r, c] = num;
            else
            {
                values[r, c] = cell;
                if (cell.Length > 0 && (cell[0] == '=' || cell[0] == '+' || cell[0] == '@'))
                    riskyEq.Add((r, c));
            }
        }
        swPrep.Stop();
        AddinLogger.Log($"[PERF] ExcelWrite STEP | preparation={swPrep.ElapsedMilliseconds}ms | rows={rows} cols={cols} risk={riskyEq.Count}");

        // Screen updating and events are turned off for the bulk write and restored in finally,
        // even if a write throws.
        bool sc = Application.ScreenUpdating, ev = Application.EnableEvents;
        Application.ScreenUpdating = false;
        Application.EnableEvents   = false;
        try
        {
            var swValues = Stopwatch.StartNew();
            // The marker cell is the anchor: the table link is stored at this address and
            // RestoreReviewColors recognises it by its TableZone type.
            topLeft.Value2 = "⚙ Tableau";
            foreach (var (r, c) in riskyEq)
                try { topLeft.get_Offset(r, c + 1).NumberFormat = "@"; } catch { }
            // One bulk write of the 2-D array; if Excel rejects it, the fallback below writes cell
            // by cell and skips cells that still fail.
            try { topLeft.get_Offset(0, 1).get_Resize(rows, cols).Value2 = values; }
            catch (System.Runtime.InteropServices.COMException)
            {
                for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    try { topLeft.get_Offset(r, c + 1).Value2 = values[r, c]; } catch { }
            }
            swValues.Stop();
            AddinLogger.Log($"[PERF] ExcelWrite STEP | values={swValues.ElapsedMilliseconds}ms");

            var swFormat = Stopwatch.StartNew();
            // Only the marker cell is styled, in the blue that RestoreReviewColors reapplies for
            // TableZone links.
            topLeft.Interior.Color   = XlRgb(200, 220, 255);
            topLeft.Font.Color       = XlRgb(0, 60, 160);
            topLeft.Font.Bold        = true;
            topLeft.Font.Underline   = Excel.XlUnderlineStyle.xlUnderlineStyleSingle;
            swFormat.Stop();
            AddinLogger.Log($"[PERF] ExcelWrite STEP | formatting={swFormat.ElapsedMilliseconds}ms");
        }
        finally
        {
            Application.ScreenUpdating = sc;
            Application.EnableEvents   = ev;
        }

        // cols can be 0 when every row is null or empty; then nothing is selected.
        if (rows > 0 && cols > 0)
        {
            // Offset(rows - 1, cols) is the bottom-right data cell, because data starts one column
            // to the right of the marker.
            var lastRow = topLeft.get_Offset(rows - 1, cols);
            // The selection fires SheetSelectionChange after events are back on; this flag stops
            // that handler from clearing the table overlay during the insert.
            _isInsertingTable = true;
            try { ((Excel.Worksheet)Application.ActiveSheet).Range[topLeft, lastRow].Select(); }
            finally { _isInsertingTable = false; }
        }

        // A link is recorded only when the table came from a document zone with positive width; a
        // table without a source gets no link.
        if (!string.IsNullOrEmpty(docId) && zoneW > 0)
        {
            var swXml = Stopwatch.StartNew();
            var link = new CellLinkDto
            {
                Id           = Guid.NewGuid().ToString("N"),
                WorkbookId   = Application.ActiveWorkbook?.FullName ?? "unknown",
                SheetName    = (Application.ActiveSheet as Excel.Worksheet)?.Name ?? "Sheet1",
                CellAddress  = topLeft[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1],
                CellValue    = "⚙ Tableau",
                DocumentId   = docId, DocumentName = docName ?? string.Empty,
                PageNumber   = pageNumber, FieldType   = "TableZone",
                ZoneX = zoneX, ZoneY = zoneY, ZoneW = zoneW, ZoneH = zoneH
            };
            SaveAndBroadcastCellLink(link);
            swXml.Stop();
            AddinLogger.Log($"[PERF] ExcelWrite STEP | xml={swXml.ElapsedMilliseconds}ms");
        }
        swTotal.Stop();
        AddinLogger.Log($"[PERF] ExcelWrite END | total={swTotal.ElapsedMilliseconds}ms | operation=InsertTableIntoExcel");
    }

    /// <summary>
    /// Writes plain text to the active cell without style or link; COM failures are ignored.
    /// </summary>
    public void InsertZoneText(string text)
    {
        if (Application.ActiveCell is not Excel.Range cell) return;
        try { SetCellValueSafe(cell, text); }
        catch (System.Runtime.InteropServices.COMException) { }
    }

    /// <summary>Efface le contenu et le format de la cellule active.</summary>
    public void ClearActiveCell()
    {
        try
        {
            if (Application.ActiveCell is Excel.Range cell) cell.Clear();
        }
        catch (System.Runtime.InteropServices.COMException) { }
    }

    /// <summary>
    /// Clears the active cell, deletes its stored link from the workbook, and removes the pane's
    /// overlay and zone marks.
    /// </summary>
    public void ClearCellAndZone()
    {
        ClearActiveCell();
        if (_activeCellLink != null)
        {
            // The link is removed by sheet and address, the same key used when it was found on
            // selection.
            GetLinkStore()?.RemoveLink(_activeCellLink.SheetName, _activeCellLink.CellAddress);
            _activeCellLink = null;
            _ribbon?.RefreshOpenSourceButton();
        }
        _mainPane?.ClearSelectionOverlay();
        _mainPane?.RefreshZones();
    }

    /// <summary>
    /// Re-extracts the linked PDF zone through the service and compares it with the cell's value,
    /// then lets the user mark the cell as validated or anomalous; async void because it is started
    /// from the ribbon.
    /// </summary>
    public async void VerifyActiveCell()
    {
        // Needs a link with a zone; links without a rectangle (e.g. Excerpt inserts) cannot be
        // re-extracted.
        if (_activeCellLink == null || _activeCellLink.ZoneW <= 0) return;

        var vm = _mainPane?.ViewModel;
        // A second verification is refused while the view model reports an operation in progress.
        if (vm?.IsBusy == true)
        {
            AddinLogger.Info("[UI] Verify ignored because busy=true");
            return;
        }
        // Link and cell are captured before the await, so the result is applied to the verified
        // cell even if the user selects another cell meanwhile.
        var link = _activeCellLink;
        var capturedCell = FindLinkedCell(link);
        if (capturedCell == null) return;

        // Number links are re-extracted in "calcul" mode, all others as text.
        var mode     = link.FieldType == "ZoneNumber" ? "calcul" : "text";
        var dispatch = _mainPane?.Dispatcher;

        AddinLogger.Info("[UI] Verify START");
        vm?.BeginOperation("Vérification en cours...");
        string capturedPdfText;
        try
        {
            capturedPdfText = await _api.ExtractTextFromRegionAsync(
                link.DocumentId, link.PageNumber,
                link.ZoneX, link.ZoneY, link.ZoneW, link.ZoneH, mode);
        }
        catch (Exception ex)
        {
            AddinLogger.Info("[UI] Verify END fail");
            // UI updates after the await go through the pane's Dispatcher; when there is no pane,
            // dispatch is null and nothing is shown.
            dispatch?.Invoke(() =>
            {
                vm?.EndOperation();
                AddinLogger.LogException("VerifyActiveCell", ex);
                ErrorHandler.ShowUserError(new AppError
                {
                    UserMessage = "La vérification a échoué.",
                    TechnicalInfo = ex.Message,
                    Layer = ErrorLayer.Http,
                    OperationName = "VerifyActiveCell",
                    DocumentId = link.DocumentId,
                    Exception = ex,
                    Recoverable = true
                });
            });
            return;
        }

        if (capturedPdfText == null)
        {
            AddinLogger.Info("[UI] Verify END fail (null)");
            dispatch?.Invoke(() =>
            {
                vm?.EndOperation();
                AddinLogger.Warn($"VerifyActiveCell: ExtractTextFromRegionAsync null | doc={link.DocumentId}");
                ErrorHandler.ShowUserError(new AppError
                {
                    UserMessage = "La vérification a échoué.",
                    TechnicalInfo = "ExtractTextFromRegionAsync returned null",
                    Layer = ErrorLayer.Service,
                    OperationName = "VerifyActiveCell",
                    DocumentId = link.DocumentId,
                    Recoverable = true
                });
            });
            return;
        }

        dispatch?.Invoke(() =>
        {
            vm?.EndOperation();
            AddinLogger.Info("[UI] Verify END success");
            // The cell is read as it is now, after the extraction, so edits made during the wait
            // are what get compared.
            var cellDisplay  = capturedCell.Value2?.ToString() ?? string.Empty;

            if (ValuesMatch(capturedPdfText, cellDisplay))
            {
                // The captured link is passed explicitly, so the validation does not fall back to
                // whatever _activeCellLink has become.
                ValidateActiveCell(link);
                System.Windows.MessageBox.Show(
                    "✓ Correspondance confirmée — cellule marquée Validé.",
                    "Nortadex — Vérification",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            else
            {
                // On a mismatch the cell is only flagged when the user answers Yes; No leaves its
                // status unchanged.
                if (System.Windows.MessageBox.Show(
                        $"Divergence détectée :\n\n  PDF     :  {capturedPdfText.Trim()}\n  Cellule :  {cellDisplay}\n\nMarquer la cellule comme Anomalie ?",
                        "Nortadex — Vérification",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Warning)
                    == System.Windows.MessageBoxResult.Yes)
                {
                    FlagActiveCell(link);
                }
            }
        });
    }

    /// <summary>
    /// Compares numerically when both sides parse as numbers, with a tolerance of 0.01, e.g. "1
    /// 234,56 €" and "1234.56" both give 1234.56 and match; otherwise compares text with whitespace
    /// collapsed and case ignored.
    /// </summary>
    private static bool ValuesMatch(string pdfText, string cellText)
    {
        // Extraire un nombre des deux côtés — gère €, NBSP, virgule/point
        if (TryParseAnyNumber(pdfText, out var pdfNum) && TryParseAnyNumber(cellText, out var cellNum))
            return Math.Abs(pdfNum - cellNum) <= 0.01;

        // Fallback texte
        var a = System.Text.RegularExpressions.Regex.Replace(pdfText.Trim(), @"\s+", " ");
        // Runs of whitespace become a single space on both sides, so "Total   HT" equals "total
        // ht".
        var b = System.Text.RegularExpressions.Regex.Replace(cellText.Trim(), @"\s+", " ");
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips NBSP, narrow NBSP and the €, $ and £ signs, then tries a comma-as-decimal reading
    /// first and a plain invariant reading second.
    /// </summary>
    private static bool TryParseAnyNumber(string s, out double result)
    {
        result = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        // Supprimer euros, monnaies, NBSP
        s = s.Replace("\u00A0", "").Replace("\u202F", "").Replace("€", "").Replace("$", "").Replace("£", "").Trim();
        // Essai format français : virgule = décimale
        if (double.TryParse(s.Replace(" ", "").Replace(",", "."),
                NumberStyles.Any,
                CultureInfo.InvariantCulture, out result)) return true;
        // Essai format anglophone : point = décimale
        if (double.TryParse(s,
                NumberStyles.Any,
                CultureInfo.InvariantCulture, out result)) return true;
        // Reached only when neither reading parses; result is left at 0 by the failed TryParse.
        return false;
    }

    /// <summary>
    /// Builds or rebuilds the Audit_Synthèse sheet: one row per stored link with sheet, cell,
    /// document, page, status and value, coloured by status, plus a legend line with counts.
    /// </summary>
    public void GenerateSummarySheet()
    {
        var swTotal = Stopwatch.StartNew();
        AddinLogger.Log("[PERF] ExcelWrite START | operation=GenerateSummarySheet");
        var wb = Application.ActiveWorkbook;
        if (wb == null) return;
        var store = GetLinkStore();
        if (store == null) return;

        var links = store.GetAllLinks();
        if (links.Length == 0)
        {
            System.Windows.MessageBox.Show("Aucun lien PDF enregistré dans ce classeur.",
                "Nortadex — Synthèse", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        var swPrep = Stopwatch.StartNew();
        // Six columns, matching the headers array and the six assignments per row below.
        const int cols = 6;
        var headers = new[] { "Feuille", "Cellule", "Document", "Page", "Statut", "Valeur extraite" };
        int dataRows = links.Length;
        var rows = new object[dataRows, cols];
        var bgColors = new int[dataRows];
        var fgColors = new int[dataRows];
        int verified = 0, flagged = 0, pending = 0;
        for (int i = 0; i < dataRows; i++)
        {
            var l = links[i];
            string statusLabel;
            // Review status strings must match those written by ValidateActiveCell ("Verified")
            // and FlagActiveCell ("ToReview"); anything else counts as Non traité.
            if (l.ReviewStatus == "Verified") { statusLabel = "✓ Validé"; verified++; bgColors[i] = XlRgb(198, 239, 206); fgColors[i] = XlRgb(0, 97, 0); }
            else if (l.ReviewStatus == "ToReview") { statusLabel = "⚠ Anomalie"; flagged++; bgColors[i] = XlRgb(255, 199, 206); fgColors[i] = XlRgb(156, 0, 6); }
            else { statusLabel = "— Non traité"; pending++; bgColors[i] = XlRgb(242, 242, 242); fgColors[i] = XlRgb(64, 64, 64); }

            rows[i, 0] = l.SheetName ?? string.Empty;
            rows[i, 1] = l.CellAddress ?? string.Empty;
            rows[i, 2] = l.DocumentName ?? string.Empty;
            rows[i, 3] = l.PageNumber;
            rows[i, 4] = statusLabel;
            rows[i, 5] = l.CellValue ?? string.Empty;
        }
        swPrep.Stop();
        AddinLogger.Log($"[PERF] ExcelWrite STEP | preparation={swPrep.ElapsedMilliseconds}ms | rows={dataRows}");

        // Alerts are turned off so deleting the old summary sheet does not ask for confirmation;
        // they are turned back on even if the delete throws.
        Application.DisplayAlerts = false;
        try
        {
            foreach (var item in wb.Sheets)
                if (item is Excel.Worksheet s && s.Name == "Audit_Synthèse") { s.Delete(); break; }
        }
        finally { Application.DisplayAlerts = true; }

        // The new sheet is added after the last sheet, so the summary always ends up at the end of
        // the workbook.
        var sheet = (Excel.Worksheet)wb.Sheets.Add(After: wb.Sheets[wb.Sheets.Count]);
        sheet.Name = "Audit_Synthèse";

        bool sc = Application.ScreenUpdating;
        var calc = Application.Calculation;
        bool ev = Application.EnableEvents;
        Application.ScreenUpdating = false;
        // Manual calculation avoids recalculating on each write; the previous mode is restored in
        // finally.
        Application.Calculation    = Excel.XlCalculation.xlCalculationManual;
        Application.EnableEvents   = false;
        try
        {
            var swValues = Stopwatch.StartNew();
            // Row 1 holds the headers, data rows go to 2 through dataRows + 1.
            Excel.Range headerRange = sheet.Range[sheet.Cells[1, 1], sheet.Cells[1, cols]];
            headerRange.Value2 = headers;
            if (dataRows > 0)
                sheet.Range[sheet.Cells[2, 1], sheet.Cells[dataRows + 1, cols]].Value2 = rows;
            swValues.Stop();
            AddinLogger.Log($"[PERF] ExcelWrite STEP | values={swValues.ElapsedMilliseconds}ms");

            var swFormat = Stopwatch.StartNew();
            headerRange.Font.Bold     = true;
            headerRange.Interior.Color = XlRgb(39, 56, 86);
            headerRange.Font.Color     = XlRgb(255, 255, 255);
            // One call per status colour pair; each paints the contiguous runs of rows having that
            // pair, in one range per run rather than row by row.
            GroupedColorRange(sheet, dataRows, cols, bgColors, fgColors, XlRgb(198, 239, 206), XlRgb(0, 97, 0));
            GroupedColorRange(sheet, dataRows, cols, bgColors, fgColors, XlRgb(255, 199, 206), XlRgb(156, 0, 6));
            GroupedColorRange(sheet, dataRows, cols, bgColors, fgColors, XlRgb(242, 242, 242), XlRgb(64, 64, 64));
            swFormat.Stop();
            AddinLogger.Log($"[PERF] ExcelWrite STEP | formatting={swFormat.ElapsedMilliseconds}ms");

            // The legend goes two rows below the last data row, leaving one blank row, e.g. rows
            // 2–11 of data put it in row 13.
            Excel.Range legend = sheet.Cells[dataRows + 3, 1];
            legend.Value2 = $"Synthèse générée le {DateTime.Now:dd/MM/yyyy HH:mm}  |  " +
                            $"Validé : {verified}  |  Anomalie : {flagged}  |  " +
                            $"Non traité : {pending}  |  Total : {links.Length}";
            legend.Font.Italic   = true;
            legend.Font.Color    = XlRgb(128, 128, 128);

            sheet.UsedRange.Columns.AutoFit();
        }
        finally
        {
            Application.ScreenUpdating = sc;
            Application.Calculation    = calc;
            Application.EnableEvents   = ev;
        }
        sheet.Activate();
        ((Excel.Range)sheet.Cells[2, 1]).Select();
        // With A2 selected, freezing panes keeps the header row visible while scrolling.
        Application.ActiveWindow.FreezePanes = true;
        swTotal.Stop();
        AddinLogger.Log($"[PERF] ExcelWrite END | total={swTotal.ElapsedMilliseconds}ms | operation=GenerateSummarySheet | rows={dataRows}");
    }

    /// <summary>
    /// Paints each run of consecutive data rows whose colours equal the target pair; index i maps
    /// to sheet row i + 2 because of the header row.
    /// </summary>
    private void GroupedColorRange(Excel.Worksheet sheet, int dataRows, int cols,
        int[] bgColors, int[] fgColors, int bgTarget, int fgTarget)
    {
        int runStart = -1;
        // The loop goes one past the last row, where match is false, so a run reaching the end of
        // the data is still painted.
        for (int i = 0; i <= dataRows; i++)
        {
            bool match = i < dataRows && bgColors[i] == bgTarget && fgColors[i] == fgTarget;
            if (match && runStart < 0) { runStart = i; continue; }
            if (!match && runStart >= 0)
            {
                // The run covers indices runStart to i − 1, i.e. sheet rows runStart + 2 to i + 1;
                // e.g. target rows at indices 0 and 1 give rows 2 to 3.
                var rng = sheet.Range[
                    sheet.Cells[runStart + 2, 1],
                    sheet.Cells[i + 1, cols]];
                rng.Interior.Color = bgTarget;
                rng.Font.Color = fgTarget;
                runStart = -1;
            }
        }
    }


    /// <summary>
    /// Only shows an information message; no comparison is run.
    /// </summary>
    public void OpenCompareDialog()
    {
        System.Windows.MessageBox.Show(
            "La comparaison de documents sera disponible en Phase 5.",
            "Nortadex", System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Stores the mode for later zone inserts, shows the active pane if there is one and passes the
    /// mode on to it.
    /// </summary>
    public void SetExtractionMode(ExtractionMode mode)
    {
        _extractionMode = mode;
        if(_taskPane != null)
            _taskPane.Visible = true;
        _mainPane?.SetExtractionMode(mode);
        
    }
    
    public ExtractionMode GetExtractionMode() => _extractionMode;
    
    /// <summary>Appelé par "✓ Validé" ou "Vérifier la cellule" après Vérifier, avec le lien vérifié.</summary>
    public void ValidateActiveCell(CellLinkDto link = null)
    {
        // With no argument the current cell's link is used; with neither, nothing happens.
        link ??= _activeCellLink;
        if (link == null) return;
        link.ReviewStatus = "Verified";
        // The status is saved into the workbook store, which is what RestoreReviewColors and the
        // summary read back.
        GetLinkStore()?.SaveLink(link);
        var cell = FindLinkedCell(link);
        // Green fill with dark green text, the same pair the summary and RestoreReviewColors use
        // for Verified.
        if (cell != null) ApplyCellStyle(cell, XlRgb(198, 239, 206), XlRgb(0, 97, 0));
        _mainPane?.RefreshZones();
        _ribbon?.RefreshOpenSourceButton();
    }

    /// <summary>Appelé par "⚠ Anomalie" ou "Vérifier la cellule" après Vérifier, avec le lien vérifié.</summary>
    public void FlagActiveCell(CellLinkDto link = null)
    {
        // Same flow as ValidateActiveCell, with the ToReview status and the red pair.
        link ??= _activeCellLink;
        if (link == null) return;
        link.ReviewStatus = "ToReview";
        GetLinkStore()?.SaveLink(link);
        var cell = FindLinkedCell(link);
        if (cell != null) ApplyCellStyle(cell, XlRgb(255, 199, 206), XlRgb(156, 0, 6));
        _mainPane?.RefreshZones();
        _ribbon?.RefreshOpenSourceButton();
    }

    /// <summary>Applique un fond et une couleur de texte sur une cellule Excel.</summary>
    private static void ApplyCellStyle(Excel.Range cell, int bgColor, int fontColor)
    {
        // Styling failures are logged and swallowed, so a protected or missing cell never stops
        // the caller.
        try
        {
            cell.Interior.Color = bgColor;
            cell.Font.Color     = fontColor;
            cell.Font.Bold      = true;
            cell.Font.Underline = Excel.XlUnderlineStyle.xlUnderlineStyleSingle;
        }
        catch (Exception ex) { AddinLogger.LogException("ApplyCellStyle", ex); }
    }

    /// <summary>Retrouve la cellule Excel correspondant à un lien (par nom de feuille + adresse).</summary>
    private Excel.Range FindLinkedCell(CellLinkDto link)
    {
        // Looks only in the active workbook and matches the sheet by exact name, so a renamed
        // sheet or a link from another workbook gives null.
        if (link == null) return null;
        try
        {
            var wb = Application.ActiveWorkbook;
            if (wb == null) return null;
            foreach (var item in wb.Sheets)
            {
                if (item is Excel.Worksheet ws && ws.Name == link.SheetName)
                    return ws.Range[link.CellAddress];
            }
        }
        catch (Exception ex) { AddinLogger.LogException("FindLinkedCell", ex); }
        // Reached when no sheet has the link's name or a COM call failed.
        return null;
    }

    // Excel stocke la couleur en BGR little-endian.
    private static int XlRgb(int r, int g, int b) => r | (g << 8) | (b << 16);

    /// <summary>Parcourt tous les liens et applique les couleurs de validation.</summary>
    private void RestoreReviewColors()
    {
        // Reapplies the stored colours to every linked cell of the active workbook, since the link
        // store keeps the status separately from cell formatting.
        var swTotal = Stopwatch.StartNew();
        AddinLogger.Log("[PERF] ExcelWrite START | operation=RestoreReviewColors");
        try
        {
            var store = GetLinkStore();
            if (store == null) return;
            var links = store.GetAllLinks();
            if (links.Length == 0) return;

            bool sc = Application.ScreenUpdating, ev = Application.EnableEvents;
            Application.ScreenUpdating = false;
            Application.EnableEvents   = false;
            try
            {
                var swFormat = Stopwatch.StartNew();
                int restored = 0;
                foreach (var link in links)
                {
                    int bg, fg;
                    // Review status wins over link type; links with no status get their type
                    // colour, and any other link, e.g. an Excerpt without status, is skipped.
                    if (link.ReviewStatus == "Verified") { bg = XlRgb(198, 239, 206); fg = XlRgb(0, 97, 0); }
                    else if (link.ReviewStatus == "ToReview") { bg = XlRgb(255, 199, 206); fg = XlRgb(156, 0, 6); }
                    else if (link.FieldType == "ZoneText" || link.FieldType == "ZoneNumber") { bg = XlRgb(255, 228, 196); fg = XlRgb(180, 90, 0); }
                    else if (link.FieldType == "TableZone") { bg = XlRgb(200, 220, 255); fg = XlRgb(0, 60, 160); }
                    else continue;

                    var cell = FindLinkedCell(link);
                    if (cell != null)
                    {
                        ApplyCellStyle(cell, bg, fg);
                        restored++;
                    }
                }
                swFormat.Stop();
                AddinLogger.Log($"[PERF] ExcelWrite STEP | formatting={swFormat.ElapsedMilliseconds}ms | cells={restored}");
            }
            finally
            {
                Application.ScreenUpdating = sc;
                Application.EnableEvents   = ev;
            }
        }
        catch (Exception ex) { AddinLogger.LogException("RestoreReviewColors", ex); }
        finally
        {
            swTotal.Stop();
            AddinLogger.Log($"[PERF] ExcelWrite END | total={swTotal.ElapsedMilliseconds}ms | operation=RestoreReviewColors");
        }
    }

    public void OnSearchResultSelected(SearchHitDto hit)
    {
        // Remembered for InsertSelectedValue and shown on the ribbon; no cell is changed here.
        _pendingInsert = hit;
        _ribbon?.SetSelectedHit(hit);
    }

    /// <summary>
    /// True while the selected cell has a stored link; kept current by OnSheetSelectionChange and
    /// the insert methods.
    /// </summary>
    public bool HasLinkOnActiveCell() => _activeCellLink != null;

    /// <summary>
    /// A positive width marks a link made from a zone, the only kind VerifyActiveCell can re-check.
    /// </summary>
    public bool HasLinkWithZone() => _activeCellLink != null && _activeCellLink.ZoneW > 0;

    /// <summary>
    /// Returns an empty array when there is no active workbook.
    /// </summary>
    public CellLinkDto[] GetLinksForDocument(string docId)
        => GetLinkStore()?.GetLinksForDocument(docId) ?? Array.Empty<CellLinkDto>();

    public void UpdateActiveLinkColBoundaries(IEnumerable<double> boundaries)
    {
        if (_activeCellLink == null) return;
        // The boundaries are copied into a new collection; null removes them from the link. The
        // link is then saved back at once.
        _activeCellLink.ColBoundaries = boundaries != null ? [.. boundaries] : null;
        GetLinkStore()?.SaveLink(_activeCellLink);
    }

    /// <summary>
    /// Places an image file at the active cell's top-left corner, copied into the workbook rather
    /// than linked to the file.
    /// </summary>
    public void InsertZoneImage(string imagePath)
    {
        if (Application.ActiveSheet is not Excel.Worksheet sheet) return;
        if (Application.ActiveCell is not Excel.Range cell) return;
        try
        {
            var shapes = sheet.Shapes;
            // Width and Height of -1 keep the picture's own size.
            shapes.AddPicture(imagePath,
                Microsoft.Office.Core.MsoTriState.msoFalse,
                Microsoft.Office.Core.MsoTriState.msoCTrue,
                Left: Convert.ToSingle(cell.Left),
                Top: Convert.ToSingle(cell.Top),
                Width: -1, Height: -1);
        }
        catch (Exception ex) { AddinLogger.LogException("InsertZoneImage", ex); }
    }

    /// <summary>
    /// Runs on every selection change: finds the link stored for the active cell, checks that the
    /// right window's pane is active, and makes the pane follow the selection.
    /// </summary>
    private void OnSheetSelectionChange(object Sh, Excel.Range Target)
    {
        try
        {
        var sheetName = (Application.ActiveSheet as Excel.Worksheet)?.Name;
        var address   = Application.ActiveCell?[Type.Missing, Type.Missing,
                            Excel.XlReferenceStyle.xlA1];

        // The lookup uses the active sheet name and the same address expression as the insert
        // methods; a cell without a stored link gives null.
        _activeCellLink = sheetName != null && address != null
            ? GetLinkStore()?.GetLink(sheetName, address)
            : null;

        _ribbon?.RefreshOpenSourceButton();

        // Defense-in-depth: if the active workbook changed without a WindowActivate event
        // (keyboard-driven window switch, add-in timing), resolve the correct pane by hwnd.
        var selHwnd = TryGetActiveWindowHwnd();
        // A handle with no pane in _panes leaves the current pane unchanged.
        if (selHwnd != 0 && _panes.TryGetValue(selHwnd, out var ctx) && ctx.MainPane != _mainPane)
        {
            AddinLogger.Warn($"[WIN] Wrong-window guard triggered | hwnd={selHwnd} | selectionWb={Application.ActiveWorkbook?.Name ?? "?"}");
            _mainPane = ctx.MainPane;
            _taskPane = ctx.TaskPane;
        }

        AddinLogger.Log($"[WIN] SelectionChanged | hwnd={selHwnd} | workbook={Application.ActiveWorkbook?.Name ?? "?"} | link={_activeCellLink?.Id ?? "none"}");
        _mainPane?.SetActiveLinkId(_activeCellLink?.Id);
        // Navigation to the source happens only while the pane is visible.
        if (_activeCellLink != null && _taskPane?.Visible == true)
            _mainPane?.NavigateToLinkAsync(_activeCellLink);

        // Quitte une cellule Nortadex : efface l'état de superposition du tableau.
        // Ne pas effacer pendant l'insertion d'un tableau : InsertTableIntoExcel sélectionne la
        // plage, ce qui déclenche SelectionChanged alors que _activeCellLink est encore null.
        if (_activeCellLink == null && _taskPane?.Visible == true && !_isInsertingTable)
            _mainPane?.ClearTableOverlayState();
        }
        catch (System.Runtime.InteropServices.COMException) {}
        catch (Exception ex) { AddinLogger.LogException("OnSheetSelectionChange", ex); }
    }

    /// <summary>
    /// Starts the service if it does not answer, then initializes the active pane whether or not it
    /// came up.
    /// </summary>
    private async Task EnsureServiceStartedAsync()
    {
        if (!await _api.IsServiceAliveAsync())
        {
            // A fixed 2 s wait after launching; the service is not probed again before the pane
            // initializes.
            if (TryLaunchServiceProcess())
                await Task.Delay(2000);
        }
        _mainPane?.InitializeAsync();
    }

    // Lance Nortadex.Service.exe si présent (install locale OU build dev Visual Studio)
    private static bool TryLaunchServiceProcess()
    {
        // Candidates are tried in order: installed copy under LocalApplicationData, a copy next to
        // the add-in, then the service project's Debug and Release build outputs; the first that
        // starts wins.
        var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var assemblyDir = Path.GetDirectoryName(typeof(ThisAddIn).Assembly.Location) ?? "";

        var candidates = new[]
        {
            Path.Combine(localApp, "Nortadex", "Nortadex.Service.exe"),
            Path.Combine(assemblyDir, "Nortadex.Service.exe"),
            // Dev: build outputs of the Nortadex.Service project
            Path.GetFullPath(Path.Combine(assemblyDir,
                @"..\..\..\..\Nortadex.Service\bin\Debug\net8.0-windows10.0.17763.0\win-x64\Nortadex.Service.exe")),
            Path.GetFullPath(Path.Combine(assemblyDir,
                @"..\..\..\..\Nortadex.Service\bin\Debug\net8.0-windows10.0.17763.0\Nortadex.Service.exe")),
            Path.GetFullPath(Path.Combine(assemblyDir,
                @"..\..\..\..\Nortadex.Service\bin\Release\net8.0-windows10.0.17763.0\win-x64\Nortadex.Service.exe")),
            Path.GetFullPath(Path.Combine(assemblyDir,
                @"..\..\..\..\Nortadex.Service\bin\Release\net8.0-windows10.0.17763.0\Nortadex.Service.exe"))
        };

        foreach (var path in candidates)
        {
            try
            {
                AddinLogger.Log($"TryLaunchService candidate | exists={File.Exists(path)} | {path}");
                // A missing file is skipped; a file that exists but fails to start is logged and
                // the next candidate is tried.
                if (!File.Exists(path)) continue;
                Process.Start(new ProcessStartInfo(path)
                {
                    UseShellExecute = false,
                    CreateNoWindow  = true,
                    WorkingDirectory = Path.GetDirectoryName(path)
                });
                return true;
            }
            catch (Exception ex)
            {
                AddinLogger.LogException("TryLaunchServiceProcess", ex);
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the active cell's raw value as text, or an empty string when there is none or the
    /// read fails.
    /// </summary>
    public string GetActiveCellValue()
    {
        try { return Application.ActiveCell?.Value2?.ToString() ?? ""; }
        catch (Exception ex) { AddinLogger.LogException("GetActiveCellValue", ex); return ""; }
    }

    public void SetActiveCellValue(string value)
    {
        try
        {
            if (Application.ActiveCell is Excel.Range cell)
                SetCellValueSafe(cell, value);
        }
        catch (Exception ex) { AddinLogger.LogException("SetActiveCellValue", ex); }
    }

    /// <summary>
    /// Moves the selection by the given number of rows; a negative count moves up. Failures such as
    /// moving above row 1 are ignored.
    /// </summary>
    public void MoveActiveCellDown(int rows)
    {
        try
        {
            if (Application.ActiveCell is Excel.Range cell)
                cell.get_Offset(rows, 0).Select();
        }
        catch { }
    }

    // Les valeurs commençant par =, + ou @ sont forcées en texte pour ne pas être interprétées comme formules.
    private static void SetCellValueSafe(Excel.Range cell, string value)
    {
        if (value?.Length > 0 && (value[0] == '=' || value[0] == '+' || value[0] == '@'))
            cell.NumberFormat = "@";
        // Once set to text format, the cell keeps that format for later values too; null is
        // written as an empty string.
        cell.Value2 = value ?? string.Empty;
    }

    /// <summary>
    /// Saves the link in the workbook first, makes it the active link and refreshes the ribbon and
    /// pane; the service copy is sent in a background task that is not awaited, so a failure there
    /// does not affect the workbook copy.
    /// </summary>
    private void SaveAndBroadcastCellLink(CellLinkDto link)
    {
        var store = GetLinkStore();
        store?.SaveLink(link);
        // Making the new link active lets Verify, Open source and the Validé/Anomalie buttons act
        // on it right after insertion.
        _activeCellLink = link;
        _ribbon?.RefreshOpenSourceButton();
        _mainPane?.RefreshZones(link.Id);

        _ = Task.Run(async () => await _api.SaveCellLinkAsync(link));
    }

    private WorkbookLinkStore GetLinkStore()
    {
        // A new store is built over the active workbook on each call; callers must handle null
        // when no workbook is open.
        var wb = Application.ActiveWorkbook;
        if (wb == null) return null;
        return new WorkbookLinkStore(wb);
    }

    protected override IRibbonExtensibility CreateRibbonExtensibilityObject()
    {
        // Kept so the add-in can refresh ribbon controls as the selection and state change.
        _ribbon = new AuditRibbon();
        return _ribbon;
    }

    private void InternalStartup()
    {
        // Called from FinishInitialization in the designer part, which wires these handlers before
        // OnStartup raises Startup.
        Startup  += new EventHandler(ThisAddIn_Startup);
        Shutdown += new EventHandler(ThisAddIn_Shutdown);
    }

    private void ThisAddIn_Startup(object sender, EventArgs e)
    {
        // Instance is the static access point for other classes; it is set before anything else
        // here.
        Instance = this;
        _api = new LocalApiClient();
        ErrorHandler.RegisterGlobalHandlers();

        Application.WorkbookOpen         += OnWorkbookOpen;
        Application.WindowActivate       += OnWindowActivate;
        Application.WorkbookBeforeClose  += OnWorkbookBeforeClose;
        Application.SheetSelectionChange += OnSheetSelectionChange;

        // The window and workbook already open raised none of those events: they get here what
        // the events give later ones. EnsureServiceStartedAsync initializes the pane.
        var wb = Application.ActiveWorkbook;
        var window = Application.ActiveWindow;
        // No pane is created when Excel starts without a workbook; the first WindowActivate then
        // creates one.
        if (wb != null && window != null)
        {
            var ctx = CreatePaneForWindow(wb, window);
            if (ctx != null)
            {
                _mainPane = ctx.MainPane;
                _taskPane = ctx.TaskPane;
            }
            // The pane is passed explicitly, so the restore refreshes this window's pane; it may
            // be null if creation failed.
            _ = RestoreEmbeddedPdfsAsync(wb, _mainPane);
            // Colours are restored only for the workbook open at startup; this method is not
            // called on WorkbookOpen.
            RestoreReviewColors();
        }

        // Not awaited so Startup returns at once; RunStartupChecksAsync logs its own errors.
        _ = RunStartupChecksAsync();
    }

    /// <summary>Starts the service if needed, then runs the startup diagnostics and the silent update check.</summary>
    private async Task RunStartupChecksAsync()
    {
        try
        {
            // Order matters: the service is started before diagnostics and the update check run,
            // and before the pane is initialized.
            await EnsureServiceStartedAsync();
            await EnvironmentDiagnosticsService.RunAsync(_api);
            await RunUpdateCheckAsync(silent: true);
        }
        catch (Exception ex) { AddinLogger.LogException("RunStartupChecksAsync", ex); }
    }

    private void ThisAddIn_Shutdown(object sender, EventArgs e)
    {
        // Unhooks the same four handlers added in ThisAddIn_Startup, then disposes the API client.
        Application.WorkbookOpen         -= OnWorkbookOpen;
        Application.WindowActivate       -= OnWindowActivate;
        Application.WorkbookBeforeClose  -= OnWorkbookBeforeClose;
        Application.SheetSelectionChange -= OnSheetSelectionChange;
        _api?.Dispose();
    }

    /// <summary>
    /// Set in ThisAddIn_Startup; null before that.
    /// </summary>
    public static ThisAddIn Instance { get; private set; }

    /// <summary>Stocke un PDF dans le classeur. Retourne false si cancel ou échec.</summary>
    public bool EmbedPdfInWorkbook(string docId, string fileName, string filePath)
    {
        try
        {
            var wb = Application.ActiveWorkbook;
            if (wb == null) return false;

            // The whole file is read into memory before any size check.
            var bytes = File.ReadAllBytes(filePath);
            // Above 50 MiB (52,428,800 bytes) the user is asked first; the size shown is rounded
            // down, e.g. 73,400,320 bytes shows 70 Mo.
            if (bytes.Length > 50 * 1024 * 1024)
            {
                var mb = bytes.Length / (1024 * 1024);
                var r  = System.Windows.MessageBox.Show(
                    $"{fileName} fait {mb} Mo.\n\n" +
                    "L'intégrer dans le classeur va l'alourdir significativement.\n" +
                    "Continuer ?",
                    "Fichier volumineux",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);
                // Any answer other than Yes cancels and returns false without embedding.
                if (r != System.Windows.MessageBoxResult.Yes) return false;
            }
            return WorkbookPdfStore.EmbedPdf(wb, docId, fileName, bytes);
        }
        catch (Exception ex) { AddinLogger.LogException("EmbedPdfInWorkbook", ex); return false; }
    }

    public void RemovePdfFromWorkbook(string docId)
    {
        try
        {
            var wb = Application.ActiveWorkbook;
            // With no active workbook nothing is removed and no error is raised.
            if (wb != null) WorkbookPdfStore.RemovePdf(wb, docId);
        }
        catch (Exception ex) { AddinLogger.LogException("RemovePdfFromWorkbook", ex); }
    }

    /// <summary>
    /// Returns the number of links removed, or 0 with no workbook or on failure.
    /// </summary>
    public int RemoveLinksForDocument(string docId)
    {
        try
        {
            var wb = Application.ActiveWorkbook;
            if (wb == null) return 0;
            return new WorkbookLinkStore(wb).RemoveLinksForDocument(docId);
        }
        catch (Exception ex) { AddinLogger.LogException("RemoveLinksForDocument", ex); return 0; }
    }

    /// <summary>
    /// False when there is no workbook, the document is not embedded or the check fails.
    /// </summary>
    public bool IsDocumentEmbedded(string docId)
    {
        try
        {
            var wb = Application.ActiveWorkbook;
            return wb != null && WorkbookPdfStore.IsEmbedded(wb, docId);
        }
        catch (Exception ex) { AddinLogger.LogException("IsDocumentEmbedded", ex); return false; }
    }

    /// <summary>
    /// Null when there is no workbook, the document is not embedded or reading fails;
    /// RestoreEmbeddedPdfsAsync skips such null results.
    /// </summary>
    public byte[] GetEmbeddedPdfBytes(string docId)
    {
        try
        {
            var wb = Application.ActiveWorkbook;
            return wb != null ? WorkbookPdfStore.ExtractPdfBytes(wb, docId) : null;
        }
        catch (Exception ex) { AddinLogger.LogException("GetEmbeddedPdfBytes", ex); return null; }
    }

    /// <summary>
    /// Always returns a list, empty on no workbook or failure, so callers can iterate without a
    /// null check.
    /// </summary>
    public List<(string DocId, string FileName)> GetEmbeddedDocs()
    {
        try
        {
            var wb = Application.ActiveWorkbook;
            return wb != null ? WorkbookPdfStore.GetEmbeddedDocs(wb) : new List<(string, string)>();
        }
        catch (Exception ex) { AddinLogger.LogException("GetEmbeddedDocs", ex); return new List<(string, string)>(); }
    }
}
