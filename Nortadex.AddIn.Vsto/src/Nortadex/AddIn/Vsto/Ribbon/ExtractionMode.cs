/*
 * Seven extraction modes; Text is the default value, zero.
 */
namespace Nortadex.AddIn.Vsto.Ribbon
{
    public enum ExtractionMode
    {
        Text,
        Calcul,
        Image,
        Date,
        Reference,
        Draw,
        Tableau
    }
}
