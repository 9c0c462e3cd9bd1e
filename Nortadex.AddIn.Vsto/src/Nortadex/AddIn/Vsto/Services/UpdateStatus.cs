namespace Nortadex.AddIn.Vsto.Services
{
    /// <summary>
    /// Outcome of an update check.
    /// </summary>
    public enum UpdateStatus
    {
        /// <summary>
        /// UpToDate is the default (0), so an unset status reads as current.
        /// </summary>
        UpToDate,
        UpdateAvailable,
        ServerUnreachable,
        Error
    }
}
