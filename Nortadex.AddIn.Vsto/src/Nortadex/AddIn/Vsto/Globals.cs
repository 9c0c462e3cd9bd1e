namespace Nortadex.AddIn.Vsto
{
    /// <summary>
    /// The add-in and the factory the host built it with, as Visual Studio generates them for an
    /// Office add-in; set by ThisAddIn's constructor and Initialize.
    /// </summary>
    internal sealed partial class Globals
    {
        private Globals() { }

        internal static Microsoft.Office.Tools.Excel.ApplicationFactory Factory { get; set; }

        internal static ThisAddIn ThisAddIn { get; set; }
    }
}
