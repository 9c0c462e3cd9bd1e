namespace Nortadex.Core.PDF;

/// <summary>La nature physique du document PDF.</summary>
public enum PdfClassification
{
    NativePdf, // Texte vectoriel (Ex: Factur-X, preuve d'achat courante)
    ScannedPdf, // Image pure sans texte (Ex: PV AGO scanné)
    MixedPdf, // Un mélange des deux sur la même page
    Unknown
}
