using System.Windows.Forms;

namespace Nortadex.AddIn.Vsto.Services
{
    /// <summary>
    /// Severity of a diagnostic entry.
    /// </summary>
    public enum DiagSeverity
    {
        /// <summary>
        /// Values rise with severity (0 to 2); inserting a member renumbers those after it.
        /// </summary>
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Error category for UI messages and routing.
    /// </summary>
    public enum ErrorLayer
    {
        /// <summary>
        /// Addin is the default (0) for an unset layer.
        /// </summary>
        Addin,      // .NET add-in level errors
        UI,         // WinForms UI errors
        Http,       // HTTP client errors
        Service,    // Local service errors
        Database,   // Database errors
        FileSystem, // File system errors
        OCR,        // OCR extraction errors
        Auth        // Authentication/authorization errors
    }
}
