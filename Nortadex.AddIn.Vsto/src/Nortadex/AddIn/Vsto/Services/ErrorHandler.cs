/*
 * Turns failures into AppError records, logs them through AddinLogger and can show the user a
 * message box. Callers either build an AppError or pass an exception to the second Handle
 * overload, which wraps it with AppError.From. Both reach the same logging path, which swallows
 * its own failures. RegisterGlobalHandlers hooks the AppDomain, task scheduler, WinForms and WPF
 * unhandled-exception events so that uncaught errors reach the log.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace Nortadex.AddIn.Vsto.Services
{
    public class AppError
    {
        public string    UserMessage   { get; set; }
        public string    TechnicalInfo { get; set; }
        public ErrorLayer Layer        { get; set; } = ErrorLayer.UI;
        public string    OperationName { get; set; }
        public string    DocumentId    { get; set; }
        public bool      Recoverable   { get; set; } = true;
        public Exception Exception     { get; set; }

        /// <summary>
        /// Always marks the error as recoverable, so ShowUserError picks the warning icon. A null
        /// userMessage falls back to the generic retry text, and TechnicalInfo copies the exception
        /// message.
        /// </summary>
        public static AppError From(Exception ex, string operation, ErrorLayer layer,
            string userMessage = null, string documentId = null) => new AppError
        {
            UserMessage   = userMessage ?? "Une erreur est survenue. Réessayez.",
            TechnicalInfo = ex.Message,
            Layer         = layer,
            OperationName = operation,
            DocumentId    = documentId,
            Exception     = ex,
            Recoverable   = true,
        };
    }

    public static class ErrorHandler
    {
        /// <summary>Log + console. Ne throw jamais.</summary>
        public static void Handle(AppError error, bool showUser = false)
        {
            if (error == null) return;
            try
            {
                // Builds the log context, for example "[UI] Save | doc=42", and leaves out the doc
                // part when DocumentId is null.
                var msg = $"[{error.Layer}] {error.OperationName}" +
                          (error.DocumentId != null ? " | doc=" + error.DocumentId : "");

                // With an exception, the entry goes through LogException, which records type,
                // message, inner exception and the first stack line. Otherwise only TechnicalInfo
                // is logged, as an ERROR.
                if (error.Exception != null)
                    AddinLogger.LogException(msg, error.Exception);
                else
                    AddinLogger.Error($"{msg} | {error.TechnicalInfo}");

                if (showUser)
                    ShowUserError(error);
            }
            catch { }  // ne jamais crasher dans le handler lui-même
        }

        public static void Handle(Exception ex, string operation, ErrorLayer layer,
            string userMessage = null, bool showUser = false, string documentId = null)
        {
            Handle(AppError.From(ex, operation, layer, userMessage, documentId), showUser);
        }

        /// <summary>MessageBox WinForms — visible dans Excel VSTO.</summary>
        public static void ShowUserError(AppError error)
        {
            if (error == null) return;
            try
            {
                // Non-recoverable errors get the error icon and recoverable ones the warning icon.
                var icon = error.Recoverable
                    ? System.Windows.Forms.MessageBoxIcon.Warning
                    : System.Windows.Forms.MessageBoxIcon.Error;
                System.Windows.Forms.MessageBox.Show(
                    error.UserMessage, "Nortadex",
                    System.Windows.Forms.MessageBoxButtons.OK, icon);
            }
            catch { }
        }

        /// <summary>Enregistre les handlers globaux une seule fois au démarrage.</summary>
        public static void RegisterGlobalHandlers()
        {
            // 1. Exceptions non gérées du domaine d'application
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                // ExceptionObject need not be an Exception, in which case its string form is
                // logged instead.
                var ex = e.ExceptionObject as Exception;
                if (ex != null)
                    AddinLogger.LogException("AppDomain.UnhandledException", ex);
                else
                    AddinLogger.Error($"AppDomain.UnhandledException: {e.ExceptionObject}");
            };

            // 2. Tasks async non-observées (await sans try/catch sur une method void async)
            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                AddinLogger.LogException("TaskScheduler.UnobservedTaskException", e.Exception);
                // Marking the exception observed after logging stops the runtime from treating it
                // as unobserved.
                e.SetObserved();
            };

            // 3. WinForms thread UI (fallback)
            System.Windows.Forms.Application.ThreadException += (s, e) =>
            {
                AddinLogger.LogException("WinForms.ThreadException", e.Exception);
            };

            // 4. WPF Dispatcher — doit être sur le thread UI
            // Tente de s'enregistrer, silencieux si pas encore dans un Dispatcher context
            try
            {
                // The WPF handler is attached only if a WPF Application exists when this runs; if
                // Current is null, nothing is registered here for later dispatcher errors. Every
                // call of this method adds all handlers again, so two calls log each unhandled
                // error twice.
                var app = System.Windows.Application.Current;
                if (app != null)
                {
                    app.DispatcherUnhandledException += (s, e) =>
                    {
                        AddinLogger.LogException("WPF.DispatcherUnhandledException", e.Exception);
                        e.Handled = true;  // évite le crash Excel
                    };
                }
            }
            catch { }
        }
    }
}
