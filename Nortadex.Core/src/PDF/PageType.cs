/*
 * Classifies a page as native text or by scan quality, from clean scan to photo-like.
 */
namespace Nortadex.Core.PDF;

public enum PageType
{
    NativePdfText,
    CleanScan,
    DegradedScan,
    PhotoLike,
}
