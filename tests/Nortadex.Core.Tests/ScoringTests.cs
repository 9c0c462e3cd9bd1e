/*
 * Checks OcrResultScorer, which scores OCR text, picks the best reading and applies confidence
 * thresholds per zone profile. It also checks PageProfileDetector, which sorts a rendered page
 * into native text, clean scan, degraded scan or photo. The last check uses the page bitmap
 * together with the page's extracted text.
 */
using Nortadex.Core.PDF;
using SkiaSharp;

namespace Nortadex.Core.Tests;

public class ScoringTests
{
    /// <summary>
    /// Wraps text in an OcrResult with fixed engine and variant names. A null profile means the
    /// text is scored with no zone profile.
    /// </summary>
    private static ScoredOcrResult Score(string text, ZoneOcrProfile? profile = null) =>
        OcrResultScorer.Score(new OcrResult { Engine = "T", VariantName = "V", RawText = text }, profile);

    [Fact]
    public void Scorer_prefers_plausible_text_to_garbage_and_digits_in_number_zones()
    {
        var clean = Score("Facture numéro FA-2024-001 du 25/03/2024");
        var garbage = Score("~~~~ |||| ¬¬ ░▒ ~~~~");

        Assert.True(clean.Score > 80, clean.Score.ToString());
        Assert.True(garbage.Score < 30, garbage.Score.ToString());
        // Confidence is the score divided by 100.
        Assert.Equal(clean.Score / 100f, clean.Confidence, 3);
        // In a Number zone, text with digits scores higher than a plain word.
        Assert.True(Score("Total", ZoneOcrProfile.Number).Score < Score("1234,56", ZoneOcrProfile.Number).Score);
        // Text that is only whitespace scores 0.
        Assert.Equal(0, Score("   ").Score);
    }

    [Fact]
    public void SelectBest_skips_blank_readings_and_is_null_without_any()
    {
        // Among an empty reading, a short symbol reading and a plausible sentence, the sentence
        // wins.
        var best = OcrResultScorer.SelectBest([Score(""), Score("x#"), Score("Montant total 1234,56")]);

        Assert.Equal("Montant total 1234,56", best!.RawText);
        Assert.Null(OcrResultScorer.SelectBest([]));
        // A list with only blank readings gives null, the same as an empty list.
        Assert.Null(OcrResultScorer.SelectBest([Score(" ")]));
        Assert.True(OcrResultScorer.IsHighConfidenceForProfile(90, null));
        // A score of 90 is high confidence with no profile, but not in a Number zone.
        Assert.False(OcrResultScorer.IsHighConfidenceForProfile(90, ZoneOcrProfile.Number));
    }

    /// <summary>
    /// The caller owns the returned bitmap and disposes it.
    /// </summary>
    private static SKBitmap Page(SKColor background, Action<SKCanvas> draw)
    {
        var bitmap = new SKBitmap(600, 800);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(background);
        draw(canvas);
        return bitmap;
    }

    private static void Text(SKCanvas canvas, SKColor color)
    {
        using var font = new SKFont(SKTypeface.FromFamilyName("DejaVu Sans"), 18);
        using var paint = new SKPaint { Color = color };
        // Draws 24 lines of text, at baselines 60, 90, … 750.
        for (int y = 60; y < 760; y += 30)
            canvas.DrawText("Facture 2024 total 1234,56 EUR", 40, y, SKTextAlign.Left, font, paint);
    }

    [Fact]
    public void PageProfileDetector_tells_text_pdf_clean_scan_degraded_scan_and_photo_apart()
    {
        using var clean = Page(SKColors.White, c => Text(c, SKColors.Black));
        // Dark grey text on a mid-grey page has low contrast, and is expected to read as a
        // degraded scan.
        using var grey = Page(new SKColor(170, 170, 170), c => Text(c, new SKColor(90, 90, 90)));
        using var photo = Page(SKColors.White, c =>
        {
            using var paint = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(600, 800), [SKColors.Red, SKColors.Blue, SKColors.Green], SKShaderTileMode.Clamp) };
            c.DrawRect(0, 0, 600, 800, paint);
        });

        // 80 characters of extracted text are enough to call the page native text. "p. 3" below is
        // too little, so the same clean page is not called native text.
        var native = PageProfileDetector.Analyze(clean, new string('a', 80));
        Assert.Equal(PageType.NativePdfText, native.PageType);
        Assert.True(native.Confidence >= 0.9f);
        Assert.Equal(PageType.CleanScan, PageProfileDetector.Analyze(clean, "").PageType);
        Assert.Equal(PageType.DegradedScan, PageProfileDetector.Analyze(grey, "").PageType);
        Assert.Equal(PageType.PhotoLike, PageProfileDetector.Analyze(photo, "").PageType);
        Assert.NotEqual(PageType.NativePdfText, PageProfileDetector.Analyze(clean, "p. 3").PageType);
    }
}
