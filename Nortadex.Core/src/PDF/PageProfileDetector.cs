using SkiaSharp;

namespace Nortadex.Core.PDF;

/// <summary>What kind of page an image is, how sure the detector is, and the measures behind it.</summary>
public sealed class PageProfile
{
    public PageType PageType { get; init; }
    public float Confidence { get; init; }
    public Dictionary<string, double> Indicators { get; init; } = new();
}

/// <summary>
/// Classifies a page from its native PDF text and the pixels of its image: a page with enough
/// native text is NativePdfText; otherwise a white page with crisp dark ink is a CleanScan, a
/// grey, noisy or low-contrast one a DegradedScan, and a colourful one or one of widely spread
/// mid-tones PhotoLike.
/// </summary>
public static class PageProfileDetector
{
    /// <summary>Letters and digits of native text from which a page counts as a text PDF.</summary>
    private const int NativeTextMinChars = 50;

    /// <summary>Pixels sampled at most along each side.</summary>
    private const int SampleSide = 400;

    public static PageProfile Analyze(SKBitmap bitmap, string pdfPigText)
    {
        var indicators = new Dictionary<string, double>();
        int nativeChars = (pdfPigText ?? string.Empty).Count(char.IsLetterOrDigit);
        indicators["nativeChars"] = nativeChars;

        if (nativeChars >= NativeTextMinChars)
        {
            return new PageProfile
            {
                PageType = PageType.NativePdfText,
                Confidence = Math.Min(1f, 0.9f + nativeChars / 5000f),
                Indicators = indicators,
            };
        }

        int stepX = Math.Max(1, bitmap.Width / SampleSide);
        int stepY = Math.Max(1, bitmap.Height / SampleSide);
        long count = 0, white = 0, dark = 0, mid = 0;
        double colorfulness = 0, noise = 0, lightSum = 0, lumaSum = 0, lumaSquares = 0;
        long lightCount = 0, noiseCount = 0;
        int previousLuma = -1;

        for (int y = 0; y < bitmap.Height; y += stepY)
        {
            previousLuma = -1;
            for (int x = 0; x < bitmap.Width; x += stepX)
            {
                var px = bitmap.GetPixel(x, y);
                int luma = (299 * px.Red + 587 * px.Green + 114 * px.Blue) / 1000;
                count++;
                lumaSum += luma;
                lumaSquares += (double)luma * luma;
                if (luma >= 200) white++;
                else if (luma < 90) dark++;
                else mid++;
                colorfulness += Math.Max(px.Red, Math.Max(px.Green, px.Blue)) - Math.Min(px.Red, Math.Min(px.Green, px.Blue));
                if (luma >= 150) { lightSum += luma; lightCount++; }
                // Speckle in the background: small steps between neighbouring light pixels.
                if (previousLuma >= 150 && luma >= 150)
                {
                    noise += Math.Abs(luma - previousLuma);
                    noiseCount++;
                }
                previousLuma = luma;
            }
        }

        double whiteRatio = count == 0 ? 0 : (double)white / count;
        double darkRatio = count == 0 ? 0 : (double)dark / count;
        double midRatio = count == 0 ? 0 : (double)mid / count;
        double meanColor = count == 0 ? 0 : colorfulness / count;
        double background = lightCount == 0 ? 0 : lightSum / lightCount;
        double speckle = noiseCount == 0 ? 0 : noise / noiseCount;
        double meanLuma = count == 0 ? 0 : lumaSum / count;
        double spread = count == 0 ? 0 : Math.Sqrt(Math.Max(0, lumaSquares / count - meanLuma * meanLuma));
        indicators["whiteRatio"] = whiteRatio;
        indicators["darkRatio"] = darkRatio;
        indicators["midRatio"] = midRatio;
        indicators["colorfulness"] = meanColor;
        indicators["background"] = background;
        indicators["noise"] = speckle;
        indicators["spread"] = spread;

        PageType type;
        float confidence;
        // A photo is colourful, or mostly mid-tones spread over a wide range of grey; a washed-out
        // scan has mid-tones too, but of one flat grey.
        if (meanColor > 40 || (midRatio > 0.45 && spread > 45))
        {
            type = PageType.PhotoLike;
            confidence = (float)Math.Min(1.0, 0.5 + Math.Max(meanColor / 160, midRatio));
        }
        else if (whiteRatio >= 0.6 && background >= 225 && speckle < 6 && midRatio < 0.15)
        {
            type = PageType.CleanScan;
            confidence = (float)Math.Min(1.0, 0.5 + whiteRatio / 2);
        }
        else
        {
            type = PageType.DegradedScan;
            confidence = (float)Math.Min(1.0, 0.5 + Math.Max(midRatio, (255 - background) / 255));
        }

        // A little native text on an image page: still a scan, but the reading is less certain.
        if (nativeChars > 0) confidence *= 0.8f;

        return new PageProfile { PageType = type, Confidence = confidence, Indicators = indicators };
    }
}
