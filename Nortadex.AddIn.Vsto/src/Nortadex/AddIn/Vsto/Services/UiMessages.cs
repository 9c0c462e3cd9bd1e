/*
 * Holds the French texts shown to the user as compile-time constants, grouped by area: zone
 * extraction, table extraction, documents and the viewer, the local service, import and workbook
 * storage, search, and diagnostics. Because they are const, any assembly compiling against them
 * copies the text in, so an edited message appears there only after that assembly is rebuilt.
 */
namespace Nortadex.AddIn.Vsto.Services
{
    /// <summary>
    /// User-facing messages shown when an operation fails or returns nothing.
    /// </summary>
    public static class UiMessages
    {
        /// <summary>
        /// These five cover extraction over a selected zone; the timeout and failure texts invite a
        /// retry, the size text a larger zone.
        /// </summary>
        public const string NoTextDetected = "Aucun texte détecté dans la zone sélectionnée.";
        public const string ZoneTooSmall = "Zone trop petite. Sélectionnez une zone plus large.";
        public const string OcrFailed = "L'extraction a échoué. Réessayez sur une autre zone.";
        public const string OcrTimeout = "L'extraction a pris trop de temps. Réessayez.";
        public const string InvalidZone = "La zone sélectionnée est invalide.";
        /// <summary>
        /// An empty table result points to the zone size or PDF readability, while an export
        /// failure gives no hint.
        /// </summary>
        public const string TableNoResult = "Aucun tableau détecté. Sélectionnez une zone plus large ou vérifiez que le PDF est lisible.";
        public const string TableExportFailed = "L'extraction du tableau a échoué.";
        public const string NoDocumentSelected = "Aucun document sélectionné.";
        /// <summary>
        /// Suggests the document may have been deleted.
        /// </summary>
        public const string DocumentNotFound = "Document introuvable. Il a peut-être été supprimé.";
        public const string PreviewLoadFailed = "Impossible d'afficher l'aperçu du document.";
        public const string ViewerOpenFailed = "Impossible d'afficher le document PDF.";
        /// <summary>
        /// Points to a possibly corrupted workbook file.
        /// </summary>
        public const string RestoreFailed = "Impossible de restaurer le document depuis le classeur. Le fichier est peut-être corrompu.";
        /// <summary>
        /// Tells the user to start the service executable by its file name.
        /// </summary>
        public const string ServiceUnavailable = "Le service local ne répond pas. Lancez Nortadex.Service.exe et réessayez.";
        public const string ServiceTimeout = "Le service ne répond pas (timeout). Réessayez.";
        public const string ServiceError = "Le service a renvoyé une erreur. Réessayez.";
        public const string ImportFailed = "L'import du fichier PDF a échoué. Vérifiez que le fichier est valide et que le service est actif.";
        public const string DeleteFailed = "La suppression du document a échoué.";
        public const string EmbedFailed = "Impossible d'intégrer le document dans le classeur.";
        public const string VerifyFailed = "La vérification a échoué.";
        public const string NavigationFailed = "Impossible de naviguer vers la source.";
        /// <summary>
        /// An empty search is reported apart from a failed one.
        /// </summary>
        public const string SearchNoResults = "Aucun résultat pour cette recherche.";
        public const string SearchFailed = "La recherche a échoué. Vérifiez que le service est actif.";
        /// <summary>
        /// Unlike the other texts, this one reports a success.
        /// </summary>
        public const string DiagnosticsExportSuccess = "Bundle de diagnostic exporté avec succès.";
        public const string DiagnosticsExportFailed = "Impossible d'exporter les diagnostics.";
        public const string DiagnosticsRunFailed = "Le diagnostic environnement a échoué.";
    }
}
