/*
 * Names the image preprocessing variants tried for OCR and the content profiles that select each
 * zone's character whitelist.
 */
using System.Text.Json;

namespace Nortadex.Core.PDF;

public enum VariantType
{
    Original,
    GrayscaleContrast,
    AdaptiveBW,
    DenoiseSharp,
    Deskew,
    LocalAdaptive,
    MorphClean,
    HighContrast,
    ColorInk,
}

public enum ZoneOcrProfile
{
    Text,
    Number,
    Date,
    InvoiceNumber,
    Calcul,
    TableCell,
}
