/*
 * Serves the Nortadex tab of Excel's ribbon. GetCustomUI returns the embedded XML, Ribbon_Load
 * keeps the IRibbonUI handle, and the other callbacks pass clicks and state queries on to
 * Globals.ThisAddIn. Office reads enabled, pressed and label states again only when a control is
 * invalidated. So the Refresh methods and SetSelectedHit invalidate the controls whose answers may
 * have changed. Invalidations asked for before Ribbon_Load do nothing, because the handle is still
 * null.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Nortadex.AddIn.Vsto.Services;

namespace Nortadex.AddIn.Vsto.Ribbon
{
    /// <summary>
    /// The Nortadex tab of Excel's ribbon (AuditRibbon.xml). Office calls the callbacks named in
    /// the XML; each one hands on to the add-in.
    /// </summary>
    [ComVisible(true)]
    public class AuditRibbon : IRibbonExtensibility
    {
        /// <summary>
        /// Null until Office calls Ribbon_Load; every invalidation checks it with ?. first.
        /// </summary>
        private IRibbonUI _ribbon;
        /// <summary>
        /// The only button state kept here rather than asked of the add-in; SetSelectedHit sets it
        /// and GetInsertEnabled returns it.
        /// </summary>
        private bool _hasSelectedHit;

        private static ThisAddIn AddIn => Globals.ThisAddIn;

        public string GetCustomUI(string ribbonID)
        {
            // The resource name is the class's namespace followed by ".AuditRibbon.xml", so moving
            // the class to another namespace changes the name looked up.
            var name = typeof(AuditRibbon).Namespace + ".AuditRibbon.xml";
            using (var stream = typeof(AuditRibbon).Assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        public void Ribbon_Load(IRibbonUI ribbonUI) => _ribbon = ribbonUI;

        // ── Refreshes asked for by the add-in ────────────────────────────────

        public void RefreshBetaButton() => _ribbon?.InvalidateControl("btnBeta");

        public void RefreshOpenSourceButton()
        {
            // These four buttons are invalidated together, so Office queries each one's state
            // again in a single refresh.
            foreach (var id in new[] { "btnOpenSource", "btnVerify", "btnValidate", "btnFlag" })
                _ribbon?.InvalidateControl(id);
        }

        public void SetSelectedHit(SearchHitDto hit)
        {
            // A null hit turns Insert off; the invalidation makes Office call GetInsertEnabled
            // again.
            _hasSelectedHit = hit != null;
            _ribbon?.InvalidateControl("btnInsert");
        }

        // ── Buttons ──────────────────────────────────────────────────────────

        public void OnToggleTaskPane(IRibbonControl control) => AddIn.ToggleTaskPane();

        public void OnImport(IRibbonControl control) => AddIn.OpenImportDialog();

        public void OnSearch(IRibbonControl control) => AddIn.FocusSearchBox();

        public void OnInsertSelectedValue(IRibbonControl control) => AddIn.InsertSelectedValue();

        public bool GetInsertEnabled(IRibbonControl control) => _hasSelectedHit;

        public void OnCompare(IRibbonControl control) => AddIn.OpenCompareDialog();

        public void OnOpenSource(IRibbonControl control) => AddIn.OpenSourceDocument();

        public bool GetOpenSourceEnabled(IRibbonControl control) => AddIn.HasLinkOnActiveCell();

        public void OnVerify(IRibbonControl control) => AddIn.VerifyActiveCell();

        public bool GetVerifyEnabled(IRibbonControl control) => AddIn.HasLinkWithZone();

        public void OnValidate(IRibbonControl control) => AddIn.ValidateActiveCell();

        public void OnFlag(IRibbonControl control) => AddIn.FlagActiveCell();

        public void OnClearCellAndZone(IRibbonControl control) => AddIn.ClearCellAndZone();

        public void OnSummary(IRibbonControl control) => AddIn.GenerateSummarySheet();

        public void OnCheckUpdates(IRibbonControl control) => AddIn.CheckForUpdatesManuallyAsync();

        // ── Extraction modes: one toggle each, the pressed one is the add-in's mode ──

        public void OnModeToggle(IRibbonControl control, bool pressed)
        {
            // The Tag must spell an ExtractionMode name exactly, or Enum.Parse throws. Releasing
            // the pressed toggle falls back to Text.
            var mode = (ExtractionMode)Enum.Parse(typeof(ExtractionMode), control.Tag);
            AddIn.SetExtractionMode(pressed ? mode : ExtractionMode.Text);
            // The other toggles read the new mode again, so only one stays pressed.
            _ribbon?.Invalidate();
        }

        /// <summary>
        /// Only the toggle whose Tag equals the current mode's name reports pressed.
        /// </summary>
        public bool GetModePressed(IRibbonControl control) =>
            AddIn.GetExtractionMode().ToString() == control.Tag;

        // ── Beta access ──────────────────────────────────────────────────────

        public void OnBeta(IRibbonControl control)
        {
            // One button both connects and disconnects, depending on the current state;
            // GetBetaLabel shows the matching text after RefreshBetaButton.
            if (AddIn.IsBetaConnected()) AddIn.BetaDisconnect();
            else AddIn.BetaConnect();
        }

        public string GetBetaLabel(IRibbonControl control) =>
            AddIn.IsBetaConnected() ? "Déconnexion bêta" : "Connexion bêta";
    }
}
