using System;

namespace Nortadex.AddIn.Vsto.Services
{
    /// <summary>
    /// Resultat simple et coherent utilise par les services VSTO.
    /// Harmonise succes/erreur sans introduire de dependance externe.
    /// </summary>
    public class Result<T>
    {
        public bool IsSuccess { get; }
        public T Value { get; }
        public AppError Error { get; }

        /// <summary>
        /// Exactly one of Value or Error is set, and IsSuccess is the only reliable way to tell
        /// which.
        /// </summary>
        private Result(T value) { IsSuccess = true; Value = value; }
        private Result(AppError error) { IsSuccess = false; Error = error; }

        public static Result<T> Ok(T value) => new Result<T>(value);
        public static Result<T> Fail(AppError error) => new Result<T>(error);

        public static Result<T> Fail(
            string userMessage,
            string techMessage,
            ErrorLayer layer,
            string operationName,
            Exception ex = null,
            string documentId = null)
            => Fail(new AppError
            {
                UserMessage = userMessage,
                TechnicalInfo = techMessage,
                Layer = layer,
                OperationName = operationName,
                Exception = ex,
                DocumentId = documentId,
                Recoverable = true
            });

        /// <summary>
        /// Logue l erreur sans afficher de popup par defaut (silencieux en production).
        /// Passer showUser=true uniquement pour les erreurs critiques affiches dans les panels.
        /// </summary>
        public void OnFailure(bool showUser = false)
        {
            // Does nothing on success, so it can be called on any result without checking
            // IsSuccess first.
            if (!IsSuccess)
                ErrorHandler.Handle(Error, showUser);
        }
    }
}
