/*
 * Shows the rendered pages of a PDF as a scrollable preview and turns rectangles the user draws
 * over a page into Excel content. A mouse gesture on a page canvas is tracked through down, move
 * and up handlers that share drag, move and resize flags. On release the zone is converted to
 * page-relative fractions and passed to the view model for text, number or table extraction, or
 * cropped from the page image. The result goes to ThisAddIn, which writes the cell and records a
 * link. Links already stored for the document are redrawn as coloured zones, and the active one
 * becomes an editable highlight with resize handles. Table mode adds draggable column strips, and
 * an extend panel repeats the same zone on later pages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using Nortadex.AddIn.Vsto.Ribbon;
using Nortadex.AddIn.Vsto.Services;

namespace Nortadex.AddIn.Vsto.TaskPane
{
    public partial class MainPane : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Created by InitializeAsync and null until then; the timer stops itself on the first tick
        /// that finds the service connected.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _retryTimer;

        /// <summary>
        /// Set once in the constructor and also used as the DataContext, so the XAML bindings and
        /// this code-behind work on the same instance.
        /// </summary>
        public MainPaneViewModel ViewModel { get; }

        // Formula accumulator for Calcul mode
        private readonly List<string> _formulaParts = new List<string>();
        /// <summary>
        /// Links recorded for the previewed document, as returned by ThisAddIn. The array is
        /// replaced as a whole and reset to an empty array rather than null, so DrawZonesForPage
        /// can loop over it without a check.
        /// </summary>
        private CellLinkDto[] _docLinks = new CellLinkDto[0];
        /// <summary>
        /// Id of the link drawn as the editable confirmed highlight instead of as a coloured zone;
        /// null or empty means every link is drawn as a plain zone.
        /// </summary>
        private string? _activeLinkId;

        // Drag state
        private System.Windows.Point _dragStart;
        /// <summary>
        /// True from a mouse-down that starts a new selection or draw stroke until the matching
        /// mouse-up; Overlay_MouseMove ignores pointer movement for drawing while it is false.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Rubber-band rectangle created once and reused across drags, moved from one page canvas
        /// to another as needed.
        /// </summary>
        private Rectangle? _selRect;
        /// <summary>
        /// The single editable highlight on screen. It is hit-testable, so a press on it starts a
        /// move. _confirmedCanvas records which canvas holds it so it can be removed later.
        /// </summary>
        private Rectangle? _confirmedRect;
        private Canvas? _confirmedCanvas;
        /// <summary>
        /// Page canvas that the current gesture, highlight or table restore belongs to; cleared
        /// when the overlay is reset.
        /// </summary>
        private Canvas? _activeCanvas;
        /// <summary>
        /// Page item supplying the page number and rendered image for extraction; mouse-up does
        /// nothing if it is null.
        /// </summary>
        private PagePreviewItem? _activePageItem;
        private ExtractionMode _extractionMode = ExtractionMode.Text;
        private int _zoomIndex = 2;  // Index into ZoomLevels; 2 = 1.0×
        /// <summary>
        /// Six zoom scales. The zoom buttons keep _zoomIndex between 0 and 5, so ApplyZoom never
        /// reads outside this array.
        /// </summary>
        private static readonly double[] ZoomLevels = { 0.5, 0.75, 1.0, 1.25, 1.5, 2.0 };
        /// <summary>
        /// Number of zones added to the Calcul formula since the last reset; it is shown in the
        /// pending total while Ctrl is held.
        /// </summary>
        private int _zoneCount;

        // ─── Multi-zone / extend-mode state ──────────────────────────────────
        private Border? _pageExtendButton;
        /// <summary>
        /// Last page whose zone has been extracted into the sheet; both extend paths continue from
        /// the page after it.
        /// </summary>
        private int _multiPageLastPage;
        /// <summary>
        /// Page-relative zone reused unchanged on every following page when extending; null until a
        /// first text or table extraction succeeds.
        /// </summary>
        private System.Windows.Rect? _multiPageZone;
        /// <summary>
        /// Extraction profile used when extending; the value "table" switches the extend loops to
        /// table extraction and insertion.
        /// </summary>
        private string? _multiPageProfile;
        /// <summary>
        /// Row count of the last table written, so the active cell can be moved down by that many
        /// rows before the next page's table is inserted below it.
        /// </summary>
        private int _multiPageTableRowCount;

        // Resize handles
        private const double HandleSize = 8.0;
        /// <summary>
        /// The eight handles in GetHandlePositions order; a handle's index in this list selects the
        /// matching case in ApplyResize.
        /// </summary>
        private readonly List<Rectangle> _resizeHandles = new List<Rectangle>();
        private bool _isResizing;
        /// <summary>
        /// Index of the grabbed handle, from 0 to 7.
        /// </summary>
        private int _resizeHandleIndex;
        private System.Windows.Point _resizeDragStart;
        /// <summary>
        /// Highlight bounds at the moment the handle was grabbed. Each mouse move applies the total
        /// pointer offset since the grab to this rectangle, not a step from the last event.
        /// </summary>
        private System.Windows.Rect _resizeOriginalRect;

        // Move zone
        private bool _isMoving;
        private System.Windows.Point _moveDragStart;
        /// <summary>
        /// Highlight bounds at the start of a move, used the same way as _resizeOriginalRect.
        /// </summary>
        private System.Windows.Rect _moveOriginalRect;

        // Table mode
        private double _tableZoneCanvX, _tableZoneCanvY, _tableZoneCanvW, _tableZoneCanvH;
        /// <summary>
        /// The relative fields hold the table zone as fractions of the page and are sent to
        /// extraction and compared in IsTableOverlayActiveForZone; the canvas fields on the line
        /// above hold the same zone in canvas pixels for hit tests and drawing.
        /// </summary>
        private double _tableZoneRelX, _tableZoneRelY, _tableZoneRelW, _tableZoneRelH;
        /// <summary>
        /// Page number the table zone was extracted from; reused by every re-extraction.
        /// </summary>
        private int _tablePageNumber;
        /// <summary>
        /// Canvas carrying the column strips. Click-to-add-column, the hover preview and the leave
        /// handler act only on this canvas.
        /// </summary>
        private Canvas? _tableCanvas;
        /// <summary>
        /// Column separators as fractions of the table zone width, kept sorted after each add or
        /// move. A strip is drawn for every value of at least 0.005.
        /// </summary>
        private List<double> _tableColBoundaries = new List<double>();
        /// <summary>
        /// Strips and delete badges currently on _tableCanvas, removed as a group by
        /// ClearTableColumnOverlay.
        /// </summary>
        private readonly List<UIElement> _tableOverlayElems = new List<UIElement>();
        /// <summary>
        /// Dashed line that follows the pointer over the table zone; null when hidden.
        /// </summary>
        private Line? _tablePreviewLine;

        // Strip drag (table column boundary)
        private bool _isDraggingStrip;
        private Rectangle? _draggingStrip;
        /// <summary>
        /// Pointer X on the table canvas when a strip was grabbed.
        /// </summary>
        private double _stripDragStartX;
        /// <summary>
        /// Boundary value of the grabbed strip; on drop it is also the value removed from
        /// _tableColBoundaries before the new one is added.
        /// </summary>
        private double _stripOriginalBound;

        // Table re-extraction cleanup
        private int _lastTableRowCount;
        /// <summary>
        /// Together with the row count, the size of the table last written to the sheet;
        /// ReExtractTableAndUpdate clears that range before writing the new grid.
        /// </summary>
        private int _lastTableColCount;

        // Draw mode polygon
        private Polyline? _drawPolyline;
        /// <summary>
        /// Every pointer position sampled during a Draw stroke; only their bounding box is used for
        /// extraction.
        /// </summary>
        private readonly List<System.Windows.Point> _drawPoints = new List<System.Windows.Point>();

        // Add-column badge in table mode
        private Border? _tableAddBadge;

        /// <summary>
        /// The API client is handed to the view model; this control does not keep it.
        /// </summary>
        public MainPane(LocalApiClient api)
        {
            InitializeComponent();
            ViewModel = new MainPaneViewModel(api);
            // Binding through DataContext lets the XAML read the view model's documents, pages and
            // status text.
            DataContext = ViewModel;
        }

        /// <summary>
        /// Wraps an async action with error handling and ViewModel cleanup.
        /// Used for event handlers that don't have their own try-catch.
        /// </summary>
        private async void SafeAsync(Func<Task> action, string operationName,
                                      string? userMessage = null, bool showUser = false)
        {
            try
            {
                // SafeAsync is async void, so callers return at the first await here and cannot
                // wait for the action to finish.
                await action();
            }
            catch (Exception ex)
            {
                // Catching here keeps an exception from leaving an async void method, where it
                // would be rethrown on the dispatcher. The busy state is reset so a failed call
                // does not leave the pane marked busy.
                AddinLogger.LogException(operationName, ex);
                ViewModel?.ResetBusyState();
                // Without showUser the failure is only logged and any userMessage passed in is not
                // displayed.
                if (showUser)
                {
                    ErrorHandler.ShowUserError(new AppError
                    {
                        UserMessage = userMessage ?? "Une erreur est survenue. Réessayez.",
                        TechnicalInfo = ex.Message,
                        Layer = ErrorLayer.UI,
                        OperationName = operationName,
                        Exception = ex,
                        Recoverable = true
                    });
                }
            }
        }

        /// <summary>
        /// Checks the connection once and then polls every 5 s until connected. A failing first
        /// check is only logged, and the timer still starts.
        /// </summary>
        public async void InitializeAsync()
        {
            AddinLogger.Log("InitializeAsync START");
            try
            {
                await ViewModel.CheckServiceConnectionAsync();
            }
            catch (Exception ex)
            {
                AddinLogger.LogException("CheckServiceConnectionAsync (init)", ex);
            }

            // Auto-retry every 5 s while the client is not connected yet
            _retryTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _retryTimer.Tick += async (s, e) =>
            {
                try
                {
                    // Once connected the timer stops for good; a later disconnect is not polled
                    // again here, only through RefreshConnectionAsync or the refresh button.
                    if (ViewModel.IsServiceConnected)
                    {
                        _retryTimer.Stop();
                        return;
                    }
                    await ViewModel.CheckServiceConnectionAsync();
                }
                catch (Exception ex)
                {
                    // Ne pas laisser le DispatcherTimer planter silencieusement.
                    // Logger et continuer — le timer se redéclenchera dans 5 s.
                    AddinLogger.LogException("Timer.Tick", ex);
                }
            };
            _retryTimer.Start();
            AddinLogger.Log("InitializeAsync END — timer started");
        }

        public async void RefreshDocumentListAsync()
        {
            // Starts the refresh and returns at once; failures are logged without a dialog.
            SafeAsync(() => ViewModel.RefreshDocumentsAsync(), "RefreshDocumentListAsync");
        }

        public async void RefreshConnectionAsync()
        {
            // Does nothing when already connected, so repeated calls do not trigger extra checks.
            if (!ViewModel.IsServiceConnected)
                SafeAsync(() => ViewModel.CheckServiceConnectionAsync(), "RefreshConnectionAsync");
        }

        /// <summary>
        /// Changing mode drops any pending Calcul parts, so numbers picked in one mode never end up
        /// in a formula built in another.
        /// </summary>
        public void SetExtractionMode(ExtractionMode mode)
        {
            // Read by the mouse handlers and by ReExtractAndUpdateCell on every gesture, so the
            // change takes effect on the next release.
            _extractionMode = mode;
            ResetAccumulator();
            if (ModeIndicator != null)
            {
                if (mode == ExtractionMode.Calcul) ModeIndicator.Text = "Calcul";
                else if (mode == ExtractionMode.Image) ModeIndicator.Text = "Image";
                else if (mode == ExtractionMode.Date) ModeIndicator.Text = "Date";
                else if (mode == ExtractionMode.Reference) ModeIndicator.Text = "Réf.";
                else if (mode == ExtractionMode.Draw) ModeIndicator.Text = "Dessin";
                else ModeIndicator.Text = "Texte";
            }

            // L'utilisateur doit voir le PDF pour tracer une zone — basculer sur l'onglet preview
            if (TabControl != null && TabControl.SelectedIndex != 1)
                TabControl.SelectedIndex = 1;
        }

        // ─── Document Library ─────────────────────────────────────────────────

        private async void BtnImport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Failures, including the file dialog itself, are logged and shown to the user.
            SafeAsync(() => TriggerImportAsync(), "BtnImport_Click",
                "Impossible d'ouvrir le sélecteur de fichier.", showUser: true);
        }

        /// <summary>
        /// Cancelling the dialog returns without importing. Files are imported one after another in
        /// selection order; an exception from one stops the loop and skips the rest.
        /// </summary>
        public async Task TriggerImportAsync()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Sélectionner un ou plusieurs PDF",
                Filter = "Fichiers PDF (*.pdf)|*.pdf",
                Multiselect = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };

            if (dialog.ShowDialog() != true) return;

            foreach (var path in dialog.FileNames)
                await ViewModel.ImportPdfAsync(path);
        }

        private async void BtnRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SafeAsync(() => ViewModel.CheckServiceConnectionAsync(), "BtnRefresh_Click");
        }

        private async void BtnEmbed_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The clicked element's DataContext is the document of its list row; anything else is
            // ignored.
            var doc = (sender as FrameworkElement)?.DataContext as DocumentDto;
            if (doc == null) return;
            SafeAsync(() => ViewModel.ToggleEmbedAsync(doc), "BtnEmbed_Click",
                "Impossible d'intégrer le document.", showUser: true);
        }

        private async void BtnDeleteDoc_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var doc = (sender as FrameworkElement)?.DataContext as DocumentDto;
            if (doc == null) return;

            // Deletion only proceeds when the user answers Yes.
            var result = System.Windows.MessageBox.Show(
                $"Supprimer « {doc.FileName} » ?\n\nLe fichier et toutes ses données seront supprimés.",
                "Nortadex — Confirmer la suppression",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            SafeAsync(async () =>
            {
                await ViewModel.DeleteDocumentAsync(doc);
                // Clearing the selection raises SelectionChanged again, which returns early on a
                // null item.
                DocumentsList.SelectedItem = null;
            }, "BtnDeleteDoc_Click", "Impossible de supprimer le document.", showUser: true);
        }

        /// <summary>
        /// Loads the chosen document into the preview and redraws its stored zones; a null
        /// selection does nothing.
        /// </summary>
        private async void DocumentsList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            AddinLogger.Info($"[UI] SelectionChanged START | SelectedItemType={DocumentsList.SelectedItem?.GetType().Name ?? "null"} | count={ViewModel?.Documents?.Count ?? -1} | busy={ViewModel?.IsBusy}");
            var doc = DocumentsList.SelectedItem as DocumentDto;
            if (doc == null) return;
            AddinLogger.Info($"[UI] SelectionChanged | docId={doc.Id} | name={doc.FileName} | pageCount={doc.PageCount} | isEmbedded={doc.IsEmbedded}");

            // Basculer sur l'onglet preview — l'utilisateur doit voir le PDF
            if (TabControl != null && TabControl.SelectedIndex != 1)
                TabControl.SelectedIndex = 1;

            SafeAsync(async () =>
            {
                // The old overlay, links and Calcul parts are cleared before loading, so the
                // previous document's zones and highlight are not drawn on the new pages.
                ClearActiveOverlay();
                _docLinks = new CellLinkDto[0];
                _activeLinkId = null;
                ResetAccumulator();
                await ViewModel.LoadPreviewAsync(doc, 1);
                // Links are fetched only after the preview has loaded the new document.
                _docLinks = ThisAddIn.Instance?.GetLinksForDocument(doc.Id) ?? new CellLinkDto[0];
                AddinLogger.Info($"[UI] SelectionChanged END | docId={doc.Id} | linksCount={_docLinks.Length}");
                // Queued at Loaded priority so page containers and canvases exist with a size;
                // DrawZonesForPage skips a canvas that has no size yet.
                await Dispatcher.InvokeAsync(() => RedrawAllPageZones(), System.Windows.Threading.DispatcherPriority.Loaded);
            }, "DocumentsList_SelectionChanged", "Impossible d'afficher le document PDF.", showUser: true);
        }

        /// <summary>
        /// The active canvas and page are cleared so the redraw reassigns them from whichever page
        /// holds the new active link.
        /// </summary>
        public void SetActiveLinkId(string? linkId)
        {
            _activeLinkId = linkId;
            _activeCanvas = null;
            _activePageItem = null;
            RedrawAllPageZones();
        }

        /// <summary>
        /// A null argument keeps the current active link. Links are reloaded for the previewed
        /// document, and the current highlight is removed so only stored links are drawn.
        /// </summary>
        public void RefreshZones(string? activeLinkId = null)
        {
            if (activeLinkId != null) _activeLinkId = activeLinkId;
            var docId = ViewModel.PreviewDocumentId;
            _docLinks = string.IsNullOrEmpty(docId)
                ? new CellLinkDto[0]
                : ThisAddIn.Instance?.GetLinksForDocument(docId) ?? new CellLinkDto[0];
            RemoveConfirmedRect();
            RedrawAllPageZones();
        }

        /// <summary>
        /// Pages whose item container has not been generated, or whose template has no Canvas, are
        /// skipped and only get zones on a later redraw.
        /// </summary>
        private void RedrawAllPageZones()
        {
            if (PagesControl == null) return;
            for (int i = 0; i < PagesControl.Items.Count; i++)
            {
                var container = PagesControl.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
                if (container == null) continue;
                var canvas = FindVisualChild<Canvas>(container);
                if (canvas == null) continue;
                var item = PagesControl.Items[i] as PagePreviewItem;
                if (item == null) continue;
                DrawZonesForPage(canvas, item);
            }
        }

        private void DrawZonesForPage(Canvas canvas, PagePreviewItem item)
        {
            var pageNum = item.PageNumber;

            // Only rectangles tagged "zone" are removed, so the selection rectangle, highlight,
            // handles and table overlay on the same canvas stay in place.
            var zonesToRemove = new List<UIElement>();
            foreach (UIElement child in canvas.Children)
            {
                if (child is Rectangle r && r.Tag is string tag && tag == "zone")
                    zonesToRemove.Add(child);
            }
            foreach (var z in zonesToRemove) canvas.Children.Remove(z);

            var canvasWidth = canvas.ActualWidth;
            var canvasHeight = canvas.ActualHeight;

            // A canvas not yet laid out gets no zones, but its old zones have already been removed
            // above.
            if (canvasWidth <= 0 || canvasHeight <= 0)
                return;

            foreach (var link in _docLinks)
            {
                if (link.PageNumber != pageNum) continue;
                // Links without a zone width have no geometry to draw; HandleNavigateToLinkAsync
                // handles such links by scrolling only.
                if (link.ZoneW <= 0.0) continue;

                var isActive = !string.IsNullOrEmpty(_activeLinkId) && link.Id == _activeLinkId;
                // Relative coordinates become canvas pixels; for example ZoneX 0.25 on a 600 px
                // wide canvas places the zone at 150 px.
                var px = link.ZoneX * canvasWidth;
                var py = link.ZoneY * canvasHeight;
                var pw = link.ZoneW * canvasWidth;
                var ph = link.ZoneH * canvasHeight;

                // The active link becomes the editable highlight, and its canvas and page become
                // active so a move or resize re-extracts against that page.
                if (isActive)
                {
                    DrawConfirmedHighlight(canvas, px, py, pw, ph);
                    _activeCanvas = canvas;
                    _activePageItem = item;
                }
                else
                {
                    Color stroke, fill;
                    // Verified, ToReview and any other status, null included, each get their own
                    // stroke colour and translucent fill.
                    if (link.ReviewStatus == "Verified")
                    {
                        stroke = Color.FromRgb(0x27, 0xAE, 0x60);
                        fill   = Color.FromArgb(0x32, 0x27, 0xAE, 0x60);
                    }
                    else if (link.ReviewStatus == "ToReview")
                    {
                        stroke = Color.FromRgb(0xE7, 0x4C, 0x3C);
                        fill   = Color.FromArgb(0x28, 0xE7, 0x4C, 0x3C);
                    }
                    else
                    {
                        stroke = Color.FromRgb(0xE6, 0x7E, 0x22);
                        fill   = Color.FromArgb(0x23, 0xE6, 0x7E, 0x22);
                    }

                    var r = new Rectangle
                    {
                        Stroke = new SolidColorBrush(stroke),
                        StrokeThickness = 1.5,
                        Fill = new SolidColorBrush(fill),
                        IsHitTestVisible = false,
                        Width = pw,
                        Height = ph,
                        Tag = "zone"
                    };
                    Canvas.SetLeft(r, px);
                    Canvas.SetTop(r, py);
                    canvas.Children.Add(r);
                }
            }
        }

        /// <summary>
        /// Decides what a left press starts, in this order: a handle starts a resize, the highlight
        /// starts a move, anything else starts a new selection or stroke. Capturing the mouse keeps
        /// move and up events coming even when the pointer leaves the canvas.
        /// </summary>
        private void Overlay_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            var canvas = sender as Canvas;
            if (canvas == null) return;

            // Resize handle?
            if (e.OriginalSource is Rectangle handle && _resizeHandles.Contains(handle))
            {
                // A press on one of the handles; handles only exist alongside _confirmedRect, so
                // its bounds can be read here.
                _isResizing = true;
                _resizeHandleIndex = _resizeHandles.IndexOf(handle);
                _resizeDragStart = e.GetPosition(canvas);
                _resizeOriginalRect = new System.Windows.Rect(
                    Canvas.GetLeft(_confirmedRect), Canvas.GetTop(_confirmedRect),
                    _confirmedRect!.Width, _confirmedRect.Height);
                _activeCanvas = canvas;
                canvas.CaptureMouse();
                e.Handled = true;
                return;
            }

            // Click inside confirmed zone → move
            if (_confirmedRect != null && e.OriginalSource is Rectangle r && r == _confirmedRect)
            {
                // A press inside the highlight starts a move. In table mode a click inside the
                // table zone also lands here, and the mouse-up treats a tiny move as a column
                // click.
                _isMoving = true;
                _moveDragStart = e.GetPosition(canvas);
                _moveOriginalRect = new System.Windows.Rect(
                    Canvas.GetLeft(_confirmedRect), Canvas.GetTop(_confirmedRect),
                    _confirmedRect.Width, _confirmedRect.Height);
                _activeCanvas = canvas;
                canvas.CaptureMouse();
                e.Handled = true;
                return;
            }

            // Nettoyer l'overlay de la page précédente avant de dessiner sur la nouvelle
            if (_activeCanvas != null && _activeCanvas != canvas)
                ClearCanvasSelectionOverlay(_activeCanvas);

            // Normal new drag
            _activeCanvas = canvas;
            // The page canvas's Tag is expected to hold its PagePreviewItem; if it does not, the
            // mouse-up finds no page and stops.
            _activePageItem = canvas.Tag as PagePreviewItem;
            _dragStart = e.GetPosition(canvas);
            // Set before the table check below, so a plain click on the table canvas still reaches
            // the click handling in the mouse-up.
            _isDragging = true;

            // Table mode with column overlay on this canvas → no selection rect
            if (_extractionMode == ExtractionMode.Tableau && _tableColBoundaries.Count > 0 && canvas == _tableCanvas)
            {
                // A size left from an earlier drag would make a click read as a new zone.
                if (_selRect != null) { _selRect.Width = 0; _selRect.Height = 0; }
                // No rectangle and no mouse capture here: the release is read as a click that may
                // add a column.
                return;
            }

            if (_extractionMode == ExtractionMode.Draw)
            {
                // A new stroke starts from the press point; the previous polyline is taken off
                // this canvas first.
                _drawPoints.Clear();
                _drawPoints.Add(_dragStart);
                if (_drawPolyline != null && canvas.Children.Contains(_drawPolyline))
                    canvas.Children.Remove(_drawPolyline);
                _drawPolyline = new Polyline
                {
                    Stroke = new SolidColorBrush(Color.FromRgb(0x2C, 0x5F, 0x9E)),
                    StrokeThickness = 1.5,
                    Fill = new SolidColorBrush(Color.FromArgb(0x1E, 0x2C, 0x5F, 0x9E)),
                    IsHitTestVisible = false
                };
                _drawPolyline.Points.Add(_dragStart);
                canvas.Children.Add(_drawPolyline);
                canvas.CaptureMouse();
                return;
            }

            // Created on first use and then reused for every drag.
            if (_selRect == null)
            {
                _selRect = new Rectangle
                {
                    Stroke = new SolidColorBrush(Color.FromRgb(0x2C, 0x5F, 0x9E)),
                    StrokeThickness = 1.5,
                    Fill = new SolidColorBrush(Color.FromArgb(0x28, 0x2C, 0x5F, 0x9E)),
                    IsHitTestVisible = false
                };
            }
            // A WPF element can have only one parent, so the rectangle is detached from the
            // previous page's panel before being added here.
            if (_selRect.Parent is System.Windows.Controls.Panel oldPanel && oldPanel != canvas)
                oldPanel.Children.Remove(_selRect);
            if (!canvas.Children.Contains(_selRect))
                canvas.Children.Add(_selRect);
            Canvas.SetLeft(_selRect, _dragStart.X);
            Canvas.SetTop(_selRect, _dragStart.Y);
            // Size starts at zero and only grows in Overlay_MouseMove, so a click without movement
            // stays below the 8 px threshold.
            _selRect.Width = 0;
            _selRect.Height = 0;
            _selRect.Visibility = Visibility.Visible;
            canvas.CaptureMouse();
        }

        /// <summary>
        /// Applies pointer movement to whichever gesture is active, checking move first, then
        /// resize, then table hover, then a new selection or stroke.
        /// </summary>
        private void Overlay_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Handle move
            if (_isMoving && _confirmedRect != null && _activeCanvas != null)
            {
                var pos = e.GetPosition(_activeCanvas);
                var dx = pos.X - _moveDragStart.X;
                var dy = pos.Y - _moveDragStart.Y;
                // The highlight is kept inside the canvas; for example on a 600 px canvas a 100 px
                // wide zone can have its left edge between 0 and 500, so a move that would put it
                // at 530 stops at 500.
                var newX = Math.Max(0, Math.Min(_activeCanvas.ActualWidth - _confirmedRect.Width, _moveOriginalRect.X + dx));
                var newY = Math.Max(0, Math.Min(_activeCanvas.ActualHeight - _confirmedRect.Height, _moveOriginalRect.Y + dy));
                Canvas.SetLeft(_confirmedRect, newX);
                Canvas.SetTop(_confirmedRect, newY);
                UpdateResizeHandlePositions(_activeCanvas, newX, newY, _confirmedRect.Width, _confirmedRect.Height);
                return;
            }

            // Handle resize
            if (_isResizing && _confirmedRect != null && _activeCanvas != null)
            {
                var pos = e.GetPosition(_activeCanvas);
                var delta = new System.Windows.Point(pos.X - _resizeDragStart.X, pos.Y - _resizeDragStart.Y);
                // The total offset since the grab is applied to the original bounds, so rounding
                // does not build up over many events.
                var newRect = ApplyResize(_resizeOriginalRect, _resizeHandleIndex, delta);
                Canvas.SetLeft(_confirmedRect, newRect.X);
                Canvas.SetTop(_confirmedRect, newRect.Y);
                _confirmedRect.Width = newRect.Width;
                _confirmedRect.Height = newRect.Height;
                UpdateResizeHandlePositions(_activeCanvas, newRect.X, newRect.Y, newRect.Width, newRect.Height);
                return;
            }

            // Cursor hint over table overlay strips/badges (but not when actively dragging a strip)
            if (!_isDraggingStrip && (_extractionMode == ExtractionMode.Tableau && _tableColBoundaries.Count > 0) && sender is Canvas hoverCanvas && hoverCanvas == _tableCanvas)
            {
                // The hover branch does not return, so a selection drag on the table canvas still
                // updates below.
                var hpos = e.GetPosition(hoverCanvas);
                bool overTable = hpos.X >= _tableZoneCanvX && hpos.X <= _tableZoneCanvX + _tableZoneCanvW
                              && hpos.Y >= _tableZoneCanvY && hpos.Y <= _tableZoneCanvY + _tableZoneCanvH;
                if (overTable)
                {
                    hoverCanvas.Cursor = System.Windows.Input.Cursors.Pen;
                    ShowTableAddPreview(hoverCanvas, hpos.X);
                }
                else
                {
                    hoverCanvas.Cursor = System.Windows.Input.Cursors.Cross;
                    RemoveTablePreviewLine();
                }
            }

            // Nothing more to do unless a new selection or stroke is in progress.
            if (!_isDragging || _activeCanvas == null) return;
            var cur = e.GetPosition(_activeCanvas);

            if (_extractionMode == ExtractionMode.Draw)
            {
                if (_drawPolyline != null)
                {
                    // Every sample is kept; no points are dropped or smoothed.
                    _drawPoints.Add(cur);
                    _drawPolyline.Points.Add(cur);
                }
                return;
            }

            if (_selRect == null) return;
            // Left and top use the smaller coordinate so dragging up or left works; start
            // (100,100) and pointer (60,130) give left 60, top 100, width 40, height 30.
            Canvas.SetLeft(_selRect, Math.Min(cur.X, _dragStart.X));
            Canvas.SetTop(_selRect, Math.Min(cur.Y, _dragStart.Y));
            _selRect.Width = Math.Abs(cur.X - _dragStart.X);
            _selRect.Height = Math.Abs(cur.Y - _dragStart.Y);
        }

        /// <summary>
        /// Errors are logged and reset the busy state; since showUser is not set, the message
        /// passed here is not displayed.
        /// </summary>
        private async void Overlay_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SafeAsync(() => HandleOverlayMouseUpAsync(sender, e), "Overlay_MouseUp",
                "L'extraction a échoué. Réessayez sur une autre zone.");
        }

        /// <summary>
        /// Ends whichever gesture is active, in the same order of precedence as the mouse-down,
        /// then extracts or inserts according to the extraction mode.
        /// </summary>
        private async Task HandleOverlayMouseUpAsync(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Move end
            if (_isMoving)
            {
                // Capture is released before any awaited extraction so the pointer is free while
                // the service call runs.
                _isMoving = false;
                _activeCanvas?.ReleaseMouseCapture();
                // Tiny click (< 5px movement) inside table zone → add new column
                if (_extractionMode == ExtractionMode.Tableau && _tableColBoundaries.Count > 0 && _activeCanvas != null && _activeCanvas == _tableCanvas)
                {
                    var mpos = e.GetPosition(_activeCanvas);
                    // Movement is measured as the sum of the X and Y distances; 3 px right and 1
                    // px down gives 4, which counts as a click.
                    var moved = Math.Abs(mpos.X - _moveDragStart.X) + Math.Abs(mpos.Y - _moveDragStart.Y);
                    if (moved < 5)
                    {
                        if (mpos.X >= _tableZoneCanvX && mpos.X <= _tableZoneCanvX + _tableZoneCanvW
                            && mpos.Y >= _tableZoneCanvY && mpos.Y <= _tableZoneCanvY + _tableZoneCanvH)
                        {
                            // The click becomes a boundary relative to the zone; with the zone at
                            // 100 px and 400 px wide, a click at 250 gives 0.375. The clamp keeps
                            // a new separator off the zone edges.
                            var newBound = (mpos.X - _tableZoneCanvX) / _tableZoneCanvW;
                            newBound = Math.Max(0.01, Math.Min(0.99, newBound));
                            _tableColBoundaries.Add(newBound);
                            _tableColBoundaries.Sort();
                            await ReExtractTableAndUpdate();
                        }
                        // A tiny move is never treated as a move, even when the click fell outside
                        // the table zone.
                        return;
                    }
                }
                // A real move re-extracts the highlight at its new position.
                if (_confirmedRect != null && _activeCanvas != null && _activePageItem != null)
                    await ReExtractAndUpdateCell();
                return;
            }

            // Resize end
            if (_isResizing)
            {
                _isResizing = false;
                _activeCanvas?.ReleaseMouseCapture();
                // A resize re-extracts the same way as a move.
                if (_confirmedRect != null && _activeCanvas != null && _activePageItem != null)
                    await ReExtractAndUpdateCell();
                return;
            }

            if (!_isDragging) return;
            _isDragging = false;
            _activeCanvas?.ReleaseMouseCapture();
            // Without a canvas or a page item the gesture is dropped after the flag and capture
            // are cleared.
            if (_activeCanvas == null || _activePageItem == null) return;

            // ── Mode Draw: polygon drag complete ─────────────────────────────
            if (_extractionMode == ExtractionMode.Draw)
            {
                await HandleDrawModeComplete();
                return;
            }

            // Anything under 8 px in either direction counts as a click and extracts nothing; in
            // table mode a click inside the zone adds a column.
            if (_selRect == null || _selRect.Width < 8 || _selRect.Height < 8)
            {
                // Clic simple : vérifier si c'est un clic dans la zone de tableau pour ajouter une colonne
                if (_extractionMode == ExtractionMode.Tableau && _tableColBoundaries.Count > 0 && _activeCanvas != null && _activeCanvas == _tableCanvas)
                {
                    var pos = e.GetPosition(_activeCanvas);
                    if (pos.X >= _tableZoneCanvX && pos.X <= _tableZoneCanvX + _tableZoneCanvW
                        && pos.Y >= _tableZoneCanvY && pos.Y <= _tableZoneCanvY + _tableZoneCanvH)
                    {
                        var newBound = (pos.X - _tableZoneCanvX) / _tableZoneCanvW;
                        newBound = Math.Max(0.01, Math.Min(0.99, newBound));
                        _tableColBoundaries.Add(newBound);
                        _tableColBoundaries.Sort();
                        await ReExtractTableAndUpdate();
                    }
                }
                return;
            }

            // Returns null when the canvas has no size, in which case nothing is extracted or
            // highlighted.
            var rel = ToRelativeCoords(_activeCanvas, Canvas.GetLeft(_selRect), Canvas.GetTop(_selRect),
                                       _selRect.Width, _selRect.Height);
            if (rel == null) return;

            // The drawn selection becomes the editable highlight; the rubber band is hidden but
            // kept for the next drag.
            DrawConfirmedHighlight(_activeCanvas, Canvas.GetLeft(_selRect), Canvas.GetTop(_selRect),
                                   _selRect.Width, _selRect.Height);
            _selRect.Visibility = Visibility.Collapsed;

            var pageNum = _activePageItem.PageNumber;

            if (_extractionMode == ExtractionMode.Image)
            {
                var fullImage = _activePageItem.Image;
                if (fullImage == null) { ViewModel.ServiceStatus = "Impossible d'afficher l'aperçu du document."; return; }
                // The crop uses the rendered image's pixel size, not the canvas size; for example
                // X 0.5 on a 1240 px wide image starts at pixel 620. Width and height are at least
                // 1 pixel.
                var x = (int)(rel.Value.X * fullImage.PixelWidth);
                var y = (int)(rel.Value.Y * fullImage.PixelHeight);
                var w = Math.Max(1, (int)(rel.Value.Width * fullImage.PixelWidth));
                var h = Math.Max(1, (int)(rel.Value.Height * fullImage.PixelHeight));
                try
                {
                    var cropped = new CroppedBitmap(fullImage, new System.Windows.Int32Rect(x, y, w, h));
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(cropped));
                    // The PNG is written to a uniquely named temp file that is passed to
                    // InsertZoneImage; it is not deleted here.
                    var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"nortadex_{Guid.NewGuid():N}.png");
                    using (var fs = File.Create(tempPath)) { encoder.Save(fs); }
                    ThisAddIn.Instance?.InsertZoneImage(tempPath);
                }
                catch (Exception ex) { AddinLogger.LogException("CaptureZoneImage", ex); ErrorHandler.Handle(ex, "CaptureZoneImage", ErrorLayer.UI, "Impossible de capturer la zone image.", true); }
                return;
            }

            if (_extractionMode == ExtractionMode.Tableau)
            {
                // Old strips and boundaries are dropped first, and the first extraction is
                // requested without boundaries so the service detects the columns itself.
                ClearTableColumnOverlay();
                _tableColBoundaries.Clear();
                var tableResult = await ViewModel.ExtractTableAsync(pageNum,
                    rel.Value.X, rel.Value.Y, rel.Value.Width, rel.Value.Height);
                if (tableResult == null || tableResult.Grid == null || tableResult.Grid.Length == 0)
                {
                    ViewModel.ServiceStatus = "Aucun tableau détecté. Sélectionnez une zone plus large ou vérifiez que le PDF est lisible.";
                    return;
                }
                // Zone position on the page and on the canvas is kept for later re-extraction, the
                // column overlay and click hit tests.
                _tablePageNumber = pageNum;
                _tableCanvas = _activeCanvas;
                _tableZoneRelX = rel.Value.X;
                _tableZoneRelY = rel.Value.Y;
                _tableZoneRelW = rel.Value.Width;
                _tableZoneRelH = rel.Value.Height;
                // Canvas coordinates come from the highlight drawn a few lines above, so they
                // match what the user sees.
                _tableZoneCanvX = Canvas.GetLeft(_confirmedRect!);
                _tableZoneCanvY = Canvas.GetTop(_confirmedRect!);
                _tableZoneCanvW = _confirmedRect!.Width;
                _tableZoneCanvH = _confirmedRect.Height;
                _tableColBoundaries = tableResult.ColBoundaries?.ToList() ?? new List<double>();
                _lastTableRowCount = tableResult.Grid?.Length ?? 0;
                // The column count is taken from the longest row, since rows of the grid may
                // differ in length.
                _lastTableColCount = tableResult.Grid?.Length > 0 ? tableResult.Grid.Max(r => r.Length) : 0;
                DrawTableColumnOverlay();
                ThisAddIn.Instance?.InsertTableIntoExcel(tableResult.Grid!,
                    ViewModel.PreviewDocumentId, pageNum,
                    rel.Value.X, rel.Value.Y, rel.Value.Width, rel.Value.Height,
                    ViewModel.PreviewDocumentName);

                // Offer to extend to next page in table mode
                _multiPageLastPage = pageNum;
                // The same zone is offered for the next pages, with table extraction and the
                // current row count for stacking.
                _multiPageZone = rel.Value;
                _multiPageProfile = "table";
                _multiPageTableRowCount = _lastTableRowCount;
                ShowPageExtendButton(_activeCanvas, _confirmedRect, pageNum);
                return;
            }

            // Maps the mode to the extraction profile name; Draw and Text both use "text".
            string profile = _extractionMode == ExtractionMode.Calcul ? "calcul"
                           : _extractionMode == ExtractionMode.Date ? "date"
                           : _extractionMode == ExtractionMode.Reference ? "invoice"
                           : "text";

            var text = await ViewModel.ExtractZoneTextAsync(pageNum,
                rel.Value.X, rel.Value.Y, rel.Value.Width, rel.Value.Height, profile);
            // Empty text, or text that starts with "(", is treated as no result and nothing is
            // inserted; the extend loops use the same rule.
            if (string.IsNullOrWhiteSpace(text) || text.StartsWith("(")) return;

            string value = text;

            if (_extractionMode == ExtractionMode.Calcul)
            {
                // Holding Ctrl keeps adding zones to the formula; a release without Ctrl inserts
                // it. For example "12,50" with Ctrl shows "=12.50  (1 zone)", then "-3" without
                // Ctrl inserts "=12.50-3".
                bool ctrlHeld = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                var numbers = ExtractNumbers(text);
                // A zone with no numbers clears the whole accumulator, including parts from
                // earlier zones.
                if (numbers.Count == 0) { ResetAccumulator(); return; }
                foreach (var n in numbers)
                    _formulaParts.Add(FormatSum(n));
                _zoneCount++;
                var total = BuildFormula(_formulaParts);
                if (ctrlHeld)
                {
                    ViewModel.ExtractedZoneText = $"{total}  ({_zoneCount} zone{(_zoneCount > 1 ? "s" : "")})";
                    return;
                }
                else
                {
                    value = total;
                    ViewModel.ExtractedZoneText = total;
                    ResetAccumulator();
                }
            }

            // ── Multi-zone: save zone state for extend-mode ──────────────────
            _multiPageLastPage = pageNum;
            // Stores the zone and profile so the extend panel can repeat this extraction on later
            // pages.
            _multiPageZone = rel.Value;
            _multiPageProfile = profile;

            ThisAddIn.Instance?.InsertZoneTextWithLink(value,
                ViewModel.PreviewDocumentId, pageNum,
                rel.Value.X, rel.Value.Y, rel.Value.Width, rel.Value.Height,
                ViewModel.PreviewDocumentName);

            // The extend panel is only offered after text has been inserted, and not while a Ctrl
            // total is still pending.
            ShowPageExtendButton(_activeCanvas, _confirmedRect, pageNum);
        }

        // ─── Multi-zone page extend ──────────────────────────────────────────

        private void ShowPageExtendButton(Canvas? canvas, Rectangle? confirmedRect, int currentPage)
        {
            // At most one panel exists. Pages are numbered from 1, so nothing is shown when the
            // current page is the last one.
            RemovePageExtendButton();
            if (canvas == null || confirmedRect == null) return;

            int totalPages = ViewModel.Pages.Count;
            if (currentPage >= totalPages) return;

            // ── Build outer border ────────────────────────────────────────────
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x29, 0x37)),
                CornerRadius = new CornerRadius(6),
                Padding = new System.Windows.Thickness(6, 5, 6, 5),
            };

            var outer = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };

            // Row 1: ＋ page N  |  ⟳ Auto
            var topRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The handlers capture currentPage as it was when the panel was built.
            var nextBtn = MakeExtendBtn($"＋ p.{currentPage + 1}", "Ajouter la page suivante");
            nextBtn.MouseLeftButtonUp += async (s, e) =>
            {
                e.Handled = true;
                await ExtendToNextPageAsync(currentPage + 1, currentPage + 1);
            };
            var autoBtn = MakeExtendBtn("⟳ Auto", "Extraire automatiquement toutes les pages jusqu'à la première vide");
            autoBtn.Margin = new System.Windows.Thickness(4, 0, 0, 0);
            autoBtn.MouseLeftButtonUp += async (s, e) =>
            {
                e.Handled = true;
                await ExtendAutoAsync();
            };
            topRow.Children.Add(nextBtn);
            topRow.Children.Add(autoBtn);

            // Row 2: [input N] ▶
            var rangeRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 4, 0, 0) };
            var label = new TextBlock
            {
                Text = "jusqu'à p.",
                Foreground = new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB)),
                FontSize = 10,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // Defaults to the last page; the go button only acts for a whole number greater than
            // the current page and not beyond the last page, and ignores anything else.
            var pageInput = new System.Windows.Controls.TextBox
            {
                Width = 32,
                Height = 20,
                FontSize = 10,
                Margin = new System.Windows.Thickness(4, 0, 4, 0),
                Text = totalPages.ToString(),
                TextAlignment = System.Windows.TextAlignment.Center,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            var goBtn = MakeExtendBtn("▶", "Extraire jusqu'à cette page");
            goBtn.MouseLeftButtonUp += async (s, e) =>
            {
                e.Handled = true;
                if (int.TryParse(pageInput.Text, out int target) && target > currentPage && target <= totalPages)
                    await ExtendToNextPageAsync(currentPage + 1, target);
            };
            rangeRow.Children.Add(label);
            rangeRow.Children.Add(pageInput);
            rangeRow.Children.Add(goBtn);

            outer.Children.Add(topRow);
            outer.Children.Add(rangeRow);
            border.Child = outer;

            // Placed 70 px left of the highlight's horizontal centre and 6 px below its bottom
            // edge.
            double left = Canvas.GetLeft(confirmedRect) + confirmedRect.Width / 2 - 70;
            double top  = Canvas.GetTop(confirmedRect) + confirmedRect.Height + 6;
            Canvas.SetLeft(border, left);
            Canvas.SetTop(border, top);
            canvas.Children.Add(border);
            // Stored so RemovePageExtendButton can find and remove it later.
            _pageExtendButton = border;
        }

        /// <summary>
        /// A Border styled as a button rather than a Button; the click handlers mark the mouse-up
        /// as handled so it does not bubble on to the page canvas's handlers.
        /// </summary>
        private static Border MakeExtendBtn(string label, string tooltip)
        {
            // Reusable badge-style button used inside the extend panel
            return new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)),
                CornerRadius = new CornerRadius(4),
                Padding = new System.Windows.Thickness(6, 2, 6, 2),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = tooltip,
                Child = new TextBlock
                {
                    Text = label,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 10,
                    FontWeight = System.Windows.FontWeights.SemiBold
                }
            };
        }

        /// <summary>
        /// Extracts the zone from all pages from fromPage to toPage inclusive.
        /// Text values are appended to the active cell, one per line; in table mode
        /// each page's table is inserted below the previous one.
        /// Refreshes the extend panel after completion.
        /// </summary>
        private async Task ExtendToNextPageAsync(int fromPage, int toPage)
        {
            // Requires an earlier extraction. toPage is capped at the last page. A page that
            // yields no table or text is skipped and the loop continues.
            if (_multiPageZone == null || _activeCanvas == null) return;
            var zone = _multiPageZone.Value;
            var profile = _multiPageProfile ?? "text";
            int totalPages = ViewModel.Pages.Count;
            toPage = Math.Min(toPage, totalPages);

            for (int page = fromPage; page <= toPage; page++)
            {
                if (_multiPageProfile == "table")
                {
                    var tableResult = await ViewModel.ExtractTableAsync(
                        page, zone.X, zone.Y, zone.Width, zone.Height);
                    if (tableResult?.Grid != null && tableResult.Grid.Length > 0)
                    {
                        // The active cell is moved down by the previous table's row count before
                        // inserting, so tables stack without overwriting.
                        ThisAddIn.Instance?.MoveActiveCellDown(_multiPageTableRowCount);
                        ThisAddIn.Instance?.InsertTableIntoExcel(
                            tableResult.Grid,
                            ViewModel.PreviewDocumentId, page,
                            zone.X, zone.Y, zone.Width, zone.Height,
                            ViewModel.PreviewDocumentName);
                        _multiPageTableRowCount = tableResult.Grid.Length;
                    }
                }
                else
                {
                    var text = await ViewModel.ExtractZoneTextAsync(page, zone.X, zone.Y, zone.Width, zone.Height, profile);
                    if (!string.IsNullOrWhiteSpace(text) && !text.StartsWith("("))
                    {
                        // Text is appended to the active cell on a new line; an existing "A" plus
                        // page text "B" gives "A\nB".
                        var existing = ThisAddIn.Instance?.GetActiveCellValue() ?? "";
                        var sep = string.IsNullOrEmpty(existing) ? "" : "\n";
                        ThisAddIn.Instance?.SetActiveCellValue(existing + sep + text);
                    }
                }
                // Advances even when the page gave nothing, so the panel moves past skipped pages.
                _multiPageLastPage = page;
            }
            // The panel is rebuilt from the new last page, or left removed once the end of the
            // document is reached.
            RemovePageExtendButton();
            // Show button again for the new last page if there are more pages beyond
            if (_multiPageLastPage < totalPages && _confirmedRect != null)
                ShowPageExtendButton(_activeCanvas, _confirmedRect, _multiPageLastPage);
        }

        /// <summary>
        /// Auto-extends: iterates pages sequentially until the first empty
        /// page is found or all pages are exhausted.
        /// </summary>
        private async Task ExtendAutoAsync()
        {
            // Continues after the last extracted page and stops at the first page with no table or
            // text. The last page stays at the final one that produced data; if 3 and 4 yield text
            // and 5 is empty, the panel next offers page 5.
            if (_multiPageZone == null || _activeCanvas == null) return;
            var zone    = _multiPageZone.Value;
            var profile = _multiPageProfile ?? "text";
            int totalPages = ViewModel.Pages.Count;

            // Start from the page after the last extracted page
            for (int page = _multiPageLastPage + 1; page <= totalPages; page++)
            {
                if (_multiPageProfile == "table")
                {
                    var tableResult = await ViewModel.ExtractTableAsync(
                        page, zone.X, zone.Y, zone.Width, zone.Height);
                    if (tableResult?.Grid == null || tableResult.Grid.Length == 0) break;
                    ThisAddIn.Instance?.MoveActiveCellDown(_multiPageTableRowCount);
                    ThisAddIn.Instance?.InsertTableIntoExcel(
                        tableResult.Grid,
                        ViewModel.PreviewDocumentId, page,
                        zone.X, zone.Y, zone.Width, zone.Height,
                        ViewModel.PreviewDocumentName);
                    _multiPageTableRowCount = tableResult.Grid.Length;
                }
                else
                {
                    var text = await ViewModel.ExtractZoneTextAsync(page, zone.X, zone.Y, zone.Width, zone.Height, profile);
                    if (string.IsNullOrWhiteSpace(text) || text.StartsWith("(")) break;
                    var existing = ThisAddIn.Instance?.GetActiveCellValue() ?? "";
                    var sep = string.IsNullOrEmpty(existing) ? "" : "\n";
                    ThisAddIn.Instance?.SetActiveCellValue(existing + sep + text);
                }
                _multiPageLastPage = page;
            }
            RemovePageExtendButton();
            if (_multiPageLastPage < totalPages && _confirmedRect != null)
                ShowPageExtendButton(_activeCanvas, _confirmedRect, _multiPageLastPage);
        }

        /// <summary>
        /// Detaches the panel from whatever canvas holds it and forgets it.
        /// </summary>
        private void RemovePageExtendButton()
        {
            if (_pageExtendButton == null) return;
            var par = _pageExtendButton.Parent as Canvas;
            if (par != null) par.Children.Remove(_pageExtendButton);
            _pageExtendButton = null;
        }

        /// <summary>
        /// Leaving the table canvas hides the column preview and restores the cross cursor.
        /// </summary>
        private void Overlay_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is Canvas c && c == _tableCanvas)
            {
                c.Cursor = System.Windows.Input.Cursors.Cross;
                RemoveTablePreviewLine();
            }
        }

        /// <summary>
        /// Replaces any earlier highlight together with its handles and extend panel, so only one
        /// highlight exists in the pane. It is hit-testable so a press on it can start a move.
        /// </summary>
        private void DrawConfirmedHighlight(Canvas canvas, double x, double y, double w, double h)
        {
            RemoveConfirmedRect();
            _confirmedRect = new Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(0xF0, 0xA0, 0x3C)),
                StrokeThickness = 1.5,
                Fill = new SolidColorBrush(Color.FromArgb(0x23, 0xF0, 0xA0, 0x3C)),
                IsHitTestVisible = true,
                Cursor = System.Windows.Input.Cursors.SizeAll,
                Width = w,
                Height = h
            };
            _confirmedCanvas = canvas;
            Canvas.SetLeft(_confirmedRect, x);
            Canvas.SetTop(_confirmedRect, y);
            canvas.Children.Add(_confirmedRect);
            DrawResizeHandles(canvas, x, y, w, h);
        }

        /// <summary>
        /// Removes the extend panel and handles even when there is no highlight. If the recorded
        /// canvas no longer contains the highlight, every page canvas is searched for it.
        /// </summary>
        private void RemoveConfirmedRect()
        {
            RemovePageExtendButton();
            RemoveResizeHandles();
            if (_confirmedRect == null) return;
            if (_confirmedCanvas != null && _confirmedCanvas.Children.Contains(_confirmedRect))
            {
                _confirmedCanvas.Children.Remove(_confirmedRect);
            }
            else if (PagesControl != null)
            {
                // Fallback: find via visual tree
                for (int i = 0; i < PagesControl.Items.Count; i++)
                {
                    var container = PagesControl.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
                    if (container == null) continue;
                    var c = FindVisualChild<Canvas>(container);
                    if (c != null && c.Children.Contains(_confirmedRect))
                    { c.Children.Remove(_confirmedRect); break; }
                }
            }
            _confirmedRect = null;
            _confirmedCanvas = null;
        }

        /// <summary>
        /// The selection rectangle and polyline are only removed if they sit on this canvas, and
        /// are set to null so they are created again on the next drag.
        /// </summary>
        private void ClearCanvasSelectionOverlay(Canvas canvas)
        {
            if (canvas == null) return;
            if (_selRect != null && canvas.Children.Contains(_selRect))
            { canvas.Children.Remove(_selRect); _selRect = null; }
            if (_drawPolyline != null && canvas.Children.Contains(_drawPolyline))
            { canvas.Children.Remove(_drawPolyline); _drawPolyline = null; }
            _drawPoints.Clear();
            RemoveConfirmedRect(); // clears _confirmedRect and _confirmedCanvas together
        }

        /// <summary>
        /// Also drops table mode state, after removing its strips, badges and preview line from
        /// the table canvas.
        /// </summary>
        private void ClearActiveOverlay()
        {
            // Without an active canvas only the highlight and its handles are removed.
            if (_activeCanvas != null) ClearCanvasSelectionOverlay(_activeCanvas);
            else RemoveConfirmedRect();
            _activeCanvas = null;
            _activePageItem = null;
            // Clears the extracted text shown in the pane.
            ViewModel.ExtractedZoneText = string.Empty;

            // Clear table mode state
            ClearTableColumnOverlay();
            _tableCanvas = null;
            _tableColBoundaries = new List<double>();

        }

        /// <summary>Clears table overlay state without removing the canvas overlay.
        /// Used when a cell_table link is restored from a cell selection.</summary>
        public void ClearTableOverlayState()
        {
            // Queued without waiting so it can be called from any thread; the table state is
            // cleared later on the UI thread.
            _ = Dispatcher.InvokeAsync(() =>
            {
                ClearTableColumnOverlay();
                _tableCanvas = null;
                _tableColBoundaries = new List<double>();
            });
        }

        /// <summary>Called from the UI thread (via Dispatcher.Invoke) when the active
        /// Excel cell changes and no link exists — removes stale overlay from previous zone.</summary>
        public void ClearSelectionOverlay()
        {
            // Invoke blocks the caller until the overlay and Calcul parts have been cleared.
            Dispatcher.Invoke(() =>
            {
                ClearActiveOverlay();
                ResetAccumulator();
            });
        }

        // ─── Coordinate helpers ──────────────────────────────────────────────

        private System.Windows.Rect? ToRelativeCoords(Canvas canvas, double cx, double cy, double cw, double ch)
        {
            // Converts canvas pixels to page fractions clamped so the zone stays on the page. On
            // an 800 by 1000 canvas the rectangle (200, 900, 300, 200) becomes (0.25, 0.9, 0.375,
            // 0.1), the height being cut to what remains below 0.9.
            double W = canvas.ActualWidth;
            double H = canvas.ActualHeight;
            if (W <= 0 || H <= 0) return null;
            double x = Math.Max(0, Math.Min(1, cx / W));
            double y = Math.Max(0, Math.Min(1, cy / H));
            double w = Math.Max(0, Math.Min(1 - x, cw / W));
            double h = Math.Max(0, Math.Min(1 - y, ch / H));
            return new System.Windows.Rect(x, y, w, h);
        }

        // ─── Insert zone text ────────────────────────────────────────────────

        private void BtnInsertZoneText_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Empty text or a text starting with "(" is not inserted.
            var text = ViewModel.ExtractedZoneText;
            if (string.IsNullOrWhiteSpace(text) || text.StartsWith("(")) return;
            // Strip the zone counter suffix ("  (n zones)")
            int parend = text.IndexOf("  (");
            // Requires at least one character before the suffix; "=12.50+3  (2 zones)" becomes
            // "=12.50+3".
            if (parend > 0) text = text.Substring(0, parend);
            ThisAddIn.Instance?.InsertZoneText(text);
        }

        // ─── Navigation from TasksPane ───────────────────────────────────────

        public async void NavigateToLinkAsync(CellLinkDto link)
        {
            SafeAsync(() => HandleNavigateToLinkAsync(link), "NavigateToLinkAsync");
        }

        /// <summary>
        /// Shows a link's document, scrolls to its page and highlights its zone, reusing a table
        /// overlay that already matches.
        /// </summary>
        private async Task HandleNavigateToLinkAsync(CellLinkDto link)
        {
            if (link == null) return;
            _activeLinkId = link.Id;

            // Only documents already in the loaded list are searched; an unknown document only
            // updates the status text.
            var doc = ViewModel.Documents.FirstOrDefault(d => d.Id == link.DocumentId);
            if (doc == null)
            {
                AddinLogger.Warn($"NavigateToLink: doc introuvable pour linkId={link.Id} docId={link.DocumentId}");
                ViewModel.ServiceStatus = "Document introuvable. Il a peut-être été supprimé.";
                return;
            }

            // Basculer sur l'onglet preview immédiatement — ne dépend pas de Dispatcher
            if (TabControl != null) TabControl.SelectedIndex = 1;

            // Table overlay is already active for this exact zone — don't destroy it
            if (link.FieldType == "TableZone" && IsTableOverlayActiveForZone(link))
                return;

            // This also drops the table state, which is why the matching table overlay returns
            // before reaching it.
            ClearActiveOverlay();

            // The preview is reloaded only for another document or when no pages are loaded yet.
            if (ViewModel.PreviewDocumentId != link.DocumentId || ViewModel.Pages.Count == 0)
            {
                _docLinks = new CellLinkDto[0];
                await ViewModel.LoadPreviewAsync(doc, scrollToPage: 1);
            }

            _docLinks = ThisAddIn.Instance?.GetLinksForDocument(link.DocumentId) ?? new CellLinkDto[0];

            // Links with a zone size get a highlight; links without one only scroll to their page.
            if (link.ZoneW > 0 && link.ZoneH > 0)
            {
                // Loaded priority lets the page containers be generated before scrolling and
                // drawing.
                await Dispatcher.InvokeAsync(() =>
                {
                    ScrollToPageAndDrawZone(link.PageNumber, link.ZoneX, link.ZoneY, link.ZoneW, link.ZoneH);
                    RedrawAllPageZones();
                }, System.Windows.Threading.DispatcherPriority.Loaded);

                // Runs after the highlight so _activeCanvas, set by ScrollToPageAndDrawZone, is
                // the canvas that receives the table overlay.
                if (link.FieldType == "TableZone")
                    await RestoreTableOverlayAsync(link);
            }
            else
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    ScrollToPage(link.PageNumber);
                    RedrawAllPageZones();
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Matches when the table canvas has strips for the same page and each coordinate differs
        /// from the link by less than 0.001 of the page.
        /// </summary>
        private bool IsTableOverlayActiveForZone(CellLinkDto link)
        {
            return _tableCanvas != null
                && _tableColBoundaries.Count > 0
                && _tablePageNumber == link.PageNumber
                && Math.Abs(_tableZoneRelX - link.ZoneX) < 0.001
                && Math.Abs(_tableZoneRelY - link.ZoneY) < 0.001
                && Math.Abs(_tableZoneRelW - link.ZoneW) < 0.001
                && Math.Abs(_tableZoneRelH - link.ZoneH) < 0.001;
        }

        /// <summary>
        /// Puts the pane back into table mode for a stored table link without calling
        /// SetExtractionMode, so only the mode label changes and the Calcul parts and tab stay as
        /// they are.
        /// </summary>
        private async Task RestoreTableOverlayAsync(CellLinkDto link)
        {
            _extractionMode = ExtractionMode.Tableau;
            _tableCanvas = _activeCanvas;
            _tablePageNumber = link.PageNumber;
            _tableZoneRelX = link.ZoneX;
            _tableZoneRelY = link.ZoneY;
            _tableZoneRelW = link.ZoneW;
            _tableZoneRelH = link.ZoneH;

            // Without an active canvas the mode and zone are set but no overlay is drawn.
            if (_tableCanvas == null) return;

            double imgW = 0, imgH = 0;
            await Dispatcher.InvokeAsync(() =>
            {
                if (ModeIndicator != null) ModeIndicator.Text = "Tableau";
                imgW = _tableCanvas.ActualWidth;
                imgH = _tableCanvas.ActualHeight;
            });

            // Waits up to 1000 ms in 50 ms steps, 20 tries, for the canvas to get a size.
            int waitMs = 0;
            while ((imgW == 0 || imgH == 0) && waitMs < 1000)
            {
                await Task.Delay(50);
                waitMs += 50;
                await Dispatcher.InvokeAsync(() =>
                {
                    imgW = _tableCanvas.ActualWidth;
                    imgH = _tableCanvas.ActualHeight;
                });
            }

            if (imgW == 0 || imgH == 0) return;

            // Canvas pixels come from the page fractions, for example ZoneX 0.2 on an 800 px
            // canvas gives 160.
            _tableZoneCanvX = link.ZoneX * imgW;
            _tableZoneCanvY = link.ZoneY * imgH;
            _tableZoneCanvW = link.ZoneW * imgW;
            _tableZoneCanvH = link.ZoneH * imgH;

            var result = await ViewModel.ExtractTableAsync(
                _tablePageNumber, _tableZoneRelX, _tableZoneRelY, _tableZoneRelW, _tableZoneRelH);

            if (result?.Grid == null || result.Grid.Length == 0) return;

            // Recording the size lets the next re-extraction clear exactly the range already
            // written.
            _lastTableRowCount = result.Grid.Length;
            _lastTableColCount = result.Grid.Length > 0 ? result.Grid.Max(r => r.Length) : 0;

            // Boundaries stored on the link take priority over those the service detects, so
            // earlier column edits come back.
            _tableColBoundaries = link.ColBoundaries?.Length > 0
                ? link.ColBoundaries.ToList()
                : result.ColBoundaries?.ToList() ?? new List<double>();

            await Dispatcher.InvokeAsync(() => DrawTableColumnOverlay());
        }

        /// <summary>
        /// Page numbers start at 1; an out-of-range page or a container not yet generated leaves
        /// the scroll unchanged.
        /// </summary>
        private void ScrollToPage(int pageNumber)
        {
            var idx = pageNumber - 1;
            if (PagesControl == null || idx < 0 || idx >= PagesControl.Items.Count) return;
            var container = PagesControl.ItemContainerGenerator.ContainerFromIndex(idx) as FrameworkElement;
            container?.BringIntoView();
        }

        /// <summary>
        /// Makes the page canvas active even when it has no size yet; the highlight is only drawn
        /// once it has one.
        /// </summary>
        private void ScrollToPageAndDrawZone(int pageNumber, double relX, double relY, double relW, double relH)
        {
            ScrollToPage(pageNumber);
            var idx = pageNumber - 1;
            if (PagesControl == null || idx < 0 || idx >= PagesControl.Items.Count) return;
            var container = PagesControl.ItemContainerGenerator.ContainerFromIndex(idx) as FrameworkElement;
            if (container == null) return;
            var canvas = FindVisualChild<Canvas>(container);
            if (canvas == null) return;
            // The overlay on the previously active page is cleared first.
            if (_activeCanvas != null && _activeCanvas != canvas) ClearCanvasSelectionOverlay(_activeCanvas);
            _activeCanvas = canvas;
            // Pages and item containers share the same index, so idx picks this page's item.
            _activePageItem = ViewModel.Pages.Count > idx ? ViewModel.Pages[idx] : null;
            double W = canvas.ActualWidth, H = canvas.ActualHeight;
            if (W > 0 && H > 0)
                DrawConfirmedHighlight(canvas, relX * W, relY * H, relW * W, relH * H);
        }

        // ─── Calcul mode helpers ─────────────────────────────────────────────

        private static string FormatSum(double sum)
        {
            // Whole numbers print with no decimals and others with two, always with a dot: 12.0
            // gives "12", 12.5 gives "12.50", -3 gives "-3".
            if (sum == Math.Floor(sum))
                return ((long)sum).ToString(CultureInfo.InvariantCulture);
            return sum.ToString("F2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Joins the parts into an Excel formula, adding "+" only before parts without a leading
        /// minus; ["12", "-3", "4.50"] gives "=12-3+4.50", and an empty list gives "=0".
        /// </summary>
        private static string BuildFormula(List<string> parts)
        {
            if (parts.Count == 0) return "=0";
            var sb = new System.Text.StringBuilder("=");
            sb.Append(parts[0].Trim());
            for (int i = 1; i < parts.Count; i++)
            {
                var p = parts[i].Trim();
                sb.Append(p.StartsWith("-") ? p : "+" + p);
            }
            return sb.ToString().Replace("+-", "-");
        }

        /// <summary>
        /// Clears the parts and the zone count together, so the next Ctrl total starts at one zone.
        /// </summary>
        private void ResetAccumulator()
        {
            _formulaParts.Clear();
            _zoneCount = 0;
        }

        /// <summary>
        /// Collects every signed number in the text, in order. Dash variants become a minus,
        /// special spaces become plain spaces and currency signs are dropped before matching.
        /// </summary>
        private static List<double> ExtractNumbers(string text)
        {
            var result = new List<double>();

            // Normalise dashes, special spaces and currency symbols
            var cleaned = text
                .Replace("−", "-").Replace("–", "-").Replace("—", "-").Replace("―", "-")
                .Replace("\u00A0", " ").Replace("\u202F", " ")
                .Replace("€", " ").Replace("$", " ").Replace("£", " ");

            // Drop a stray "6" right after an amount with two decimals, so a second decimal digit 6
            // ("12,36") is kept
            cleaned = Regex.Replace(cleaned, @"(?<=\d[.,]\d{2})\s*6(?!\d)", " ");
            // Accounting negatives: (123,45) → -123,45
            cleaned = Regex.Replace(cleaned, @"\((\d[\d ]*(?:[.,]\d{1,2})?)\)", "-$1");
            // Joins a minus to its digits, so "− 7" becomes "-7".
            cleaned = Regex.Replace(cleaned, @"-\s+(?=\d)", "-");

            // A number is digits with at most one comma or dot followed by one or two digits;
            // "12,5 et 3.25" gives 12.5 and 3.25, and "(123,45)" becomes -123.45.
            foreach (Match m in Regex.Matches(cleaned, @"-?\d+(?:[.,]\d{1,2})?"))
            {
                var token = m.Value.Trim();
                bool hasComma = token.IndexOf(',') >= 0;
                bool hasDot = token.IndexOf('.') >= 0;
                string normalized;
                if (hasComma && hasDot)
                    normalized = token.LastIndexOf(',') > token.LastIndexOf('.')
                        ? token.Replace(".", "").Replace(",", ".")
                        : token.Replace(",", "");
                else if (hasComma)
                    normalized = token.Replace(",", ".");
                else
                    normalized = token;

                // Parsed with the invariant culture after converting the separator, so the result
                // does not depend on the user's locale.
                if (double.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out var number))
                    result.Add(number);
            }
            return result;
        }

        /// <summary>
        /// Adds every number ExtractNumbers finds; 0 when there are none.
        /// </summary>
        private static double SumNumbersInText(string text)
        {
            double sum = 0;
            foreach (var n in ExtractNumbers(text)) sum += n;
            return sum;
        }

        // ─── Visual tree helpers ──────────────────────────────────────────────

        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // Depth-first: each child is checked before its own descendants, and the first match
            // in child order is returned, or null when none exists.
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T found) return found;
                var descendant = FindVisualChild<T>(child);
                if (descendant != null) return descendant;
            }
            return null;
        }

        // ─── Zoom ─────────────────────────────────────────

        private void BtnZoomIn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Zoom stops at 2.0 going up and 0.5 going down.
            if (_zoomIndex < ZoomLevels.Length - 1) { _zoomIndex++; ApplyZoom(); }
        }

        private void BtnZoomOut_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_zoomIndex > 0) { _zoomIndex--; ApplyZoom(); }
        }

        /// <summary>
        /// Applies the scale to the preview and shows it as a whole percentage, 0.75 giving "75%".
        /// The zone redraw is queued at Render priority.
        /// </summary>
        private void ApplyZoom()
        {
            double scale = ZoomLevels[_zoomIndex];
            PreviewZoom.ScaleX = scale;
            PreviewZoom.ScaleY = scale;
            ZoomLabel.Text = $"{(int)(scale * 100)}%";
            // Redessiner les zones après le changement d'échelle
            _ = Dispatcher.InvokeAsync(() => RedrawAllPageZones(), System.Windows.Threading.DispatcherPriority.Render);
        }

        private async void BtnSearch_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Search errors are only logged, since showUser is not set.
            SafeAsync(() => ViewModel.SearchAsync(), "BtnSearch_Click", "Erreur pendant la recherche.");
        }

        private async void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Enter starts a search.
            if (e.Key == Key.Return)
                SafeAsync(() => ViewModel.SearchAsync(), "SearchBox_KeyDown");
        }

        private async void SearchResult_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Notifies the add-in of the hit, then finds its document in the loaded list or,
            // failing that, in the full list fetched from the service. A hit whose document cannot
            // be found does not change the preview.
            SafeAsync(async () =>
            {
                var item = SearchResultsList.SelectedItem;
                if (!(item is SearchHitDto hit)) return;
                ThisAddIn.Instance?.OnSearchResultSelected(hit);

                var doc = ViewModel.Documents.FirstOrDefault(d => d.Id == hit.DocumentId);
                if (doc == null)
                {
                    var allDocs = await ViewModel.GetAllDocumentsAsync();
                    doc = allDocs?.FirstOrDefault(d => d.Id == hit.DocumentId);
                }
                if (doc != null)
                {
                    await ViewModel.LoadPreviewAsync(doc, hit.PageNumber);
                    // The list row is selected after loading, and scrolling is queued at
                    // Background priority so it runs after layout.
                    DocumentsList.SelectedItem = ViewModel.Documents.FirstOrDefault(d => d.Id == doc.Id);
                    await Dispatcher.InvokeAsync(() => ScrollToPage(hit.PageNumber),
                        System.Windows.Threading.DispatcherPriority.Background);
                }
            }, "SearchResult_SelectionChanged");
        }

        private void BtnRefreshLogs_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Reloads the log view synchronously.
            ViewModel.RefreshLogs();
        }

        private async void BtnExportDiagnostics_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SafeAsync(() => ViewModel.ExportDiagnosticsAsync(), "BtnExportDiagnostics_Click",
                "Impossible d'exporter les diagnostics.", showUser: true);
        }

        private async void BtnRunDiagnostics_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SafeAsync(() => ViewModel.RunEnvironmentDiagnosticsAsync(), "BtnRunDiagnostics_Click",
                "Le diagnostic environnement a échoué.", showUser: true);
        }

        // ─── Draw mode ───────────────────────────────────────────────────────

        private async Task HandleDrawModeComplete()
        {
            // Finishes a Draw stroke: the polyline is removed, and fewer than 3 points discards
            // the stroke.
            if (_drawPolyline != null && _activeCanvas != null)
                _activeCanvas.Children.Remove(_drawPolyline);
            _drawPolyline = null;

            if (_drawPoints.Count < 3) { _drawPoints.Clear(); return; }

            // Points (10,20), (50,15) and (40,60) give a bounding box at (10,15) that is 40 wide
            // and 45 high.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in _drawPoints)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }
            _drawPoints.Clear();

            double width = maxX - minX, height = maxY - minY;
            // Uses the same 8 px threshold as a rectangle selection.
            if (width < 8 || height < 8) return;

            DrawConfirmedHighlight(_activeCanvas!, minX, minY, width, height);

            var rel = ToRelativeCoords(_activeCanvas!, minX, minY, width, height);
            if (rel == null) return;

            // Always extracts with the "text" profile; no extend panel is offered for a drawn
            // zone.
            var text = await ViewModel.ExtractZoneTextAsync(_activePageItem!.PageNumber,
                rel.Value.X, rel.Value.Y, rel.Value.Width, rel.Value.Height, "text");
            if (string.IsNullOrWhiteSpace(text) || text.StartsWith("(")) return;

            ThisAddIn.Instance?.InsertZoneTextWithLink(
                text,
                ViewModel.PreviewDocumentId,
                _activePageItem.PageNumber,
                rel.Value.X, rel.Value.Y, rel.Value.Width, rel.Value.Height,
                ViewModel.PreviewDocumentName);
        }

        // ─── Re-extract & update active cell (move / resize) ─────────────────

        private async Task ReExtractAndUpdateCell()
        {
            // Reads the highlight's current bounds after a move or resize and extracts again from
            // the same page.
            var rel = ToRelativeCoords(_activeCanvas!,
                Canvas.GetLeft(_confirmedRect!), Canvas.GetTop(_confirmedRect!),
                _confirmedRect!.Width, _confirmedRect.Height);
            if (rel == null) return;

            // In table mode a moved or resized table zone keeps being the table zone and is
            // re-extracted as a table into its anchor cell.
            if (_extractionMode == ExtractionMode.Tableau && _tableCanvas != null && _tableCanvas == _activeCanvas)
            {
                (_tableZoneRelX, _tableZoneRelY, _tableZoneRelW, _tableZoneRelH) = (rel.Value.X, rel.Value.Y, rel.Value.Width, rel.Value.Height);
                (_tableZoneCanvX, _tableZoneCanvY) = (Canvas.GetLeft(_confirmedRect), Canvas.GetTop(_confirmedRect));
                (_tableZoneCanvW, _tableZoneCanvH) = (_confirmedRect.Width, _confirmedRect.Height);
                // Column boundaries carry over as fractions of the moved or resized zone.
                await ReExtractTableAndUpdate();
                return;
            }

            string profile = _extractionMode == ExtractionMode.Calcul ? "calcul"
                           : _extractionMode == ExtractionMode.Date ? "date"
                           : _extractionMode == ExtractionMode.Reference ? "invoice"
                           : "text";
            var text = await ViewModel.ExtractZoneTextAsync(_activePageItem!.PageNumber,
                rel.Value.X, rel.Value.Y, rel.Value.Width, rel.Value.Height, profile);
            if (string.IsNullOrWhiteSpace(text) || text.StartsWith("(")) return;

            string value = text;
            // Builds a formula from this zone alone. The accumulator is cleared before and after,
            // so a pending Ctrl total is lost.
            if (_extractionMode == ExtractionMode.Calcul)
            {
                var numbers = ExtractNumbers(text);
                if (numbers.Count == 0) return;
                ResetAccumulator();
                foreach (var n in numbers) _formulaParts.Add(FormatSum(n));
                _zoneCount = 1;
                value = BuildFormula(_formulaParts);
                ResetAccumulator();
            }

            // The re-extracted value is sent through the same linked insert used for a new
            // selection.
            ThisAddIn.Instance?.InsertZoneTextWithLink(
                value,
                ViewModel.PreviewDocumentId,
                _activePageItem!.PageNumber,
                rel.Value.X, rel.Value.Y, rel.Value.Width, rel.Value.Height,
                ViewModel.PreviewDocumentName);
        }

        // ────────────────────────────────────────────────────────────────────────
        // TABLE MODE — Column strip overlay
        // ────────────────────────────────────────────────────────────────────────

        private void DrawTableColumnOverlay()
        {
            // Rebuilds all strips and delete badges from the boundary list. With the zone at 100
            // px and 400 px wide, boundary 0.5 puts the strip centre at 300 px, so its 8 px strip
            // starts at 296.
            ClearTableColumnOverlay();
            if (_tableCanvas == null) return;

            foreach (var bound in _tableColBoundaries)
            {
                if (bound < 0.005) continue; // skip first boundary (left edge)

                double canvX = _tableZoneCanvX + bound * _tableZoneCanvW;

                // Vertical strip rectangle
                var strip = new Rectangle
                {
                    Width = 8, Height = _tableZoneCanvH,
                    Fill = new SolidColorBrush(Color.FromArgb(0x78, 0x1e, 0x64, 0xd2)),
                    Stroke = new SolidColorBrush(Color.FromArgb(0xd2, 0x1e, 0x64, 0xd2)),
                    StrokeThickness = 1,
                    Cursor = System.Windows.Input.Cursors.SizeWE,
                    IsHitTestVisible = true,
                    Tag = bound,
                    ToolTip = "Glissez pour déplacer"
                };
                Canvas.SetLeft(strip, canvX - 4);
                Canvas.SetTop(strip, _tableZoneCanvY);
                Panel.SetZIndex(strip, 15);
                strip.MouseLeftButtonDown += OnTableStripDragStart;
                strip.MouseMove += OnTableStripDragMove;
                strip.MouseLeftButtonUp += OnTableStripDragEnd;
                _tableCanvas.Children.Add(strip);
                _tableOverlayElems.Add(strip);

                // Delete badge on strip
                var del = new Border
                {
                    Width = 16, Height = 16,
                    Background = new SolidColorBrush(Color.FromArgb(0xe6, 0xc8, 0x28, 0x28)),
                    CornerRadius = new CornerRadius(8),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    IsHitTestVisible = true,
                    ToolTip = "Supprimer cette séparation",
                    Tag = bound,
                    Child = new TextBlock
                    {
                        Text = "−",
                        FontSize = 13,
                        FontWeight = FontWeights.Bold,
                        Foreground = Brushes.White,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                Canvas.SetLeft(del, canvX - 8);
                Canvas.SetTop(del, _tableZoneCanvY + _tableZoneCanvH - 20);
                Panel.SetZIndex(del, 16);
                // Handling the press keeps the canvas from starting a new selection under the
                // badge.
                del.MouseLeftButtonDown += (s, ev) => { ev.Handled = true; };
                del.MouseLeftButtonUp += OnTableDeleteClick;
                _tableCanvas.Children.Add(del);
                _tableOverlayElems.Add(del);
            }
        }

        /// <summary>
        /// Also removes the preview line and add badge; elements no longer on the canvas are
        /// skipped.
        /// </summary>
        private void ClearTableColumnOverlay()
        {
            RemoveTablePreviewLine();
            if (_tableCanvas != null)
            {
                foreach (var elem in _tableOverlayElems)
                    if (_tableCanvas.Children.Contains(elem))
                        _tableCanvas.Children.Remove(elem);
            }
            _tableOverlayElems.Clear();
        }

        /// <summary>
        /// Marks the press handled so the canvas does not also start a selection, and captures the
        /// mouse so the strip keeps getting moves.
        /// </summary>
        private void OnTableStripDragStart(object sender, MouseButtonEventArgs e)
        {
            var strip = sender as Rectangle;
            if (strip == null || _tableCanvas == null) return;
            e.Handled = true;
            _isDraggingStrip = true;
            _draggingStrip = strip;
            _stripDragStartX = e.GetPosition(_tableCanvas).X;
            _stripOriginalBound = (double)strip.Tag;
            strip.CaptureMouse();
        }

        /// <summary>
        /// Only moves the strip on screen; the boundary list changes on drop. Boundary 0.5 on a
        /// zone at 100 px and 400 px wide, dragged from 300 to 340, puts the centre at 340 inside
        /// the 100 to 500 range, so the strip starts at 336.
        /// </summary>
        private void OnTableStripDragMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingStrip || _draggingStrip == null || _tableCanvas == null) return;
            var pos = e.GetPosition(_tableCanvas);
            var dx = pos.X - _stripDragStartX;
            var newBound = _stripOriginalBound * _tableZoneCanvW + dx;
            // Clamp to zone
            newBound = Math.Max(_tableZoneCanvX, Math.Min(_tableZoneCanvX + _tableZoneCanvW, _tableZoneCanvX + newBound));
            Canvas.SetLeft(_draggingStrip, newBound - _draggingStrip.Width / 2);
            e.Handled = true;
        }

        private async void OnTableStripDragEnd(object sender, MouseButtonEventArgs e)
        {
            if (!_isDraggingStrip || _draggingStrip == null || _tableCanvas == null) return;
            e.Handled = true;
            _draggingStrip.ReleaseMouseCapture();
            _isDraggingStrip = false;
            var pos = e.GetPosition(_tableCanvas);
            // Reduces to the original fraction plus the drag distance over the zone width: 0.5 +
            // 40 / 400 = 0.6, then clamped to between 0.01 and 0.99.
            var newBound = (_tableZoneCanvX + _stripOriginalBound * _tableZoneCanvW + (pos.X - _stripDragStartX) - _tableZoneCanvX) / _tableZoneCanvW;
            newBound = Math.Max(0.01, Math.Min(0.99, newBound));
            // The old value is removed by exact match; it is the same double that was stored in
            // the strip's Tag.
            _tableColBoundaries.Remove(_stripOriginalBound);
            _tableColBoundaries.Add(newBound);
            _tableColBoundaries.Sort();
            _draggingStrip = null;
            SafeAsync(() => ReExtractTableAndUpdate(), "OnTableStripDragEnd");
        }

        private async void OnTableDeleteClick(object sender, MouseButtonEventArgs e)
        {
            var badge = sender as FrameworkElement;
            if (badge == null) return;
            e.Handled = true;
            // The badge's Tag holds the boundary it deletes; the table is then extracted again
            // without it.
            if (badge.Tag is double bound)
            {
                _tableColBoundaries.Remove(bound);
                SafeAsync(() => ReExtractTableAndUpdate(), "OnTableDeleteClick");
            }
        }

        /// <summary>
        /// The line and badge are created on first hover and then only repositioned; hover is only
        /// handled on the table canvas, which is the canvas that later removes them.
        /// </summary>
        private void ShowTableAddPreview(Canvas canvas, double canvX)
        {
            if (_tablePreviewLine == null)
            {
                _tablePreviewLine = new Line
                {
                    Stroke = new SolidColorBrush(Color.FromArgb(0xc8, 0x1e, 0xa0, 0x50)),
                    StrokeThickness = 1.5,
                    StrokeDashArray = new DoubleCollection { 5, 3 },
                    IsHitTestVisible = false
                };
                Panel.SetZIndex(_tablePreviewLine, 14);
                canvas.Children.Add(_tablePreviewLine);
            }
            // Vertical line at the pointer X spanning the table zone height.
            _tablePreviewLine.X1 = canvX; _tablePreviewLine.X2 = canvX;
            _tablePreviewLine.Y1 = _tableZoneCanvY;
            _tablePreviewLine.Y2 = _tableZoneCanvY + _tableZoneCanvH;

            if (_tableAddBadge == null)
            {
                _tableAddBadge = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0xe6, 0x1e, 0xa0, 0x50)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(4, 1, 4, 1),
                    IsHitTestVisible = false,
                    Child = new TextBlock
                    {
                        Text = "+ colonne", Foreground = Brushes.White,
                        FontSize = 9, FontWeight = FontWeights.SemiBold
                    }
                };
                Panel.SetZIndex(_tableAddBadge, 17);
                canvas.Children.Add(_tableAddBadge);
            }
            // The badge sits 28 px left of the pointer and 20 px above the top of the zone.
            Canvas.SetLeft(_tableAddBadge, canvX - 28);
            Canvas.SetTop(_tableAddBadge, _tableZoneCanvY - 20);
        }

        /// <summary>
        /// Both elements are set to null so the next hover creates them again.
        /// </summary>
        private void RemoveTablePreviewLine()
        {
            if (_tablePreviewLine != null)
            {
                if (_tableCanvas != null && _tableCanvas.Children.Contains(_tablePreviewLine))
                    _tableCanvas.Children.Remove(_tablePreviewLine);
                _tablePreviewLine = null;
            }
            if (_tableAddBadge != null)
            {
                if (_tableCanvas != null && _tableCanvas.Children.Contains(_tableAddBadge))
                    _tableCanvas.Children.Remove(_tableAddBadge);
                _tableAddBadge = null;
            }
        }

        /// <summary>
        /// Extracts again with the current boundaries, or with none so the service detects columns.
        /// An empty result leaves the sheet and overlay unchanged.
        /// </summary>
        private async Task ReExtractTableAndUpdate()
        {
            if (_tableCanvas == null) return;
            var res = await ViewModel.ExtractTableAsync(
                _tablePageNumber, _tableZoneRelX, _tableZoneRelY, _tableZoneRelW, _tableZoneRelH,
                _tableColBoundaries.Count > 0 ? _tableColBoundaries : null);

            if (res == null || res.Grid == null || res.Grid.Length == 0) return;

            // The previously written range is cleared first, so a table shrinking from 10 by 4 to
            // 8 by 3 leaves no stale cells behind.
            if (_lastTableRowCount > 0 && _lastTableColCount > 0)
                ThisAddIn.Instance?.ClearTableRange(_lastTableRowCount, _lastTableColCount);
            _lastTableRowCount = res.Grid.Length;
            _lastTableColCount = res.Grid.Length > 0 ? res.Grid.Max(r => r.Length) : 0;

            // Boundaries returned by the service replace the local list; without them the edited
            // list is kept.
            _tableColBoundaries = res.ColBoundaries?.ToList() ?? _tableColBoundaries;
            DrawTableColumnOverlay();
            ThisAddIn.Instance?.InsertTableIntoExcel(res.Grid!,
                ViewModel.PreviewDocumentId, _tablePageNumber,
                _tableZoneRelX, _tableZoneRelY, _tableZoneRelW, _tableZoneRelH,
                ViewModel.PreviewDocumentName);
            // Stores the final boundaries on the active link so a later restore can bring them
            // back.
            ThisAddIn.Instance?.UpdateActiveLinkColBoundaries(_tableColBoundaries);
        }

        // ────────────────────────────────────────────────────────────────────────
        // RESIZE HANDLES
        // ────────────────────────────────────────────────────────────────────────

        private static System.Windows.Point[] GetHandlePositions(double x, double y, double w, double h) => new[]
        {
            new System.Windows.Point(x, y),
            new System.Windows.Point(x + w / 2, y),
            new System.Windows.Point(x + w, y),
            new System.Windows.Point(x, y + h / 2),
            new System.Windows.Point(x + w, y + h / 2),
            new System.Windows.Point(x, y + h),
            new System.Windows.Point(x + w / 2, y + h),
            new System.Windows.Point(x + w, y + h),
        };

        /// <summary>
        /// Handle order is NW, N, NE, W, E, SW, S, SE; corners get diagonal cursors, top and bottom
        /// get vertical ones and the sides get horizontal ones.
        /// </summary>
        private static System.Windows.Input.Cursor GetHandleCursor(int idx) =>
            idx == 0 || idx == 7 ? System.Windows.Input.Cursors.SizeNWSE :
            idx == 2 || idx == 5 ? System.Windows.Input.Cursors.SizeNESW :
            idx == 1 || idx == 6 ? System.Windows.Input.Cursors.SizeNS :
                                   System.Windows.Input.Cursors.SizeWE;

        /// <summary>
        /// Eight hit-testable squares centred on the corners and edge midpoints; the mouse-down
        /// recognises them through OriginalSource.
        /// </summary>
        private void DrawResizeHandles(Canvas canvas, double x, double y, double w, double h)
        {
            RemoveResizeHandles();
            var pos = GetHandlePositions(x, y, w, h);
            for (int i = 0; i < 8; i++)
            {
                var handle = new Rectangle
                {
                    Width = HandleSize, Height = HandleSize,
                    Fill = new SolidColorBrush(Colors.White),
                    Stroke = new SolidColorBrush(Color.FromRgb(0xF0, 0xA0, 0x3C)),
                    StrokeThickness = 1.5,
                    Cursor = GetHandleCursor(i),
                    IsHitTestVisible = true,
                    Tag = "handle"
                };
                Canvas.SetLeft(handle, pos[i].X - HandleSize / 2);
                Canvas.SetTop(handle, pos[i].Y - HandleSize / 2);
                canvas.Children.Add(handle);
                _resizeHandles.Add(handle);
            }
        }

        /// <summary>
        /// Each handle is detached from whatever canvas holds it before the list is cleared.
        /// </summary>
        private void RemoveResizeHandles()
        {
            foreach (var h in _resizeHandles)
            {
                if (h.Parent is Canvas c) c.Children.Remove(h);
            }
            _resizeHandles.Clear();
        }

        /// <summary>
        /// Moves the existing handles without recreating them.
        /// </summary>
        private void UpdateResizeHandlePositions(Canvas canvas, double x, double y, double w, double h)
        {
            var pos = GetHandlePositions(x, y, w, h);
            for (int i = 0; i < _resizeHandles.Count && i < 8; i++)
            {
                Canvas.SetLeft(_resizeHandles[i], pos[i].X - HandleSize / 2);
                Canvas.SetTop(_resizeHandles[i], pos[i].Y - HandleSize / 2);
            }
        }

        /// <summary>
        /// Applies the pointer offset to the edges belonging to the handle; the rectangle is not
        /// clamped to the canvas.
        /// </summary>
        private static System.Windows.Rect ApplyResize(System.Windows.Rect orig, int handleIdx, System.Windows.Point delta)
        {
            double x = orig.X, y = orig.Y, w = orig.Width, h = orig.Height;
            switch (handleIdx)
            {
                case 0: x += delta.X; y += delta.Y; w -= delta.X; h -= delta.Y; break; // NW
                case 1: y += delta.Y; h -= delta.Y; break;                              // N
                case 2: y += delta.Y; w += delta.X; h -= delta.Y; break;               // NE
                case 3: x += delta.X; w -= delta.X; break;                              // W
                case 4: w += delta.X; break;                                             // E
                case 5: x += delta.X; w -= delta.X; h += delta.Y; break;               // SW
                case 6: h += delta.Y; break;                                             // S
                case 7: w += delta.X; h += delta.Y; break;                              // SE
            }
            // Width and height never drop below 12 px; when a left or top edge is pushed past
            // that, the opposite edge stays fixed. Original x 100, width 50, west handle moved +45
            // gives width 5, so x becomes 150 - 12 = 138 with width 12.
            if (w < 12) { if (handleIdx == 0 || handleIdx == 3 || handleIdx == 5) x = orig.Right - 12; w = 12; }
            if (h < 12) { if (handleIdx == 0 || handleIdx == 1 || handleIdx == 2) y = orig.Bottom - 12; h = 12; }
            return new System.Windows.Rect(x, y, w, h);
        }
    }
}
