/*
 * Renders one PDF page to a bitmap, crops a normalized zone from it, upscales small crops, adds a
 * white border, and runs every preprocessing variant through both Tesseract and Windows OCR. For
 * each variant it records each engine's text, score, time and any error, plus the better of the
 * two. The report then picks the highest-scoring variant with non-blank text and counts how often
 * each engine won. The Tesseract engine is created lazily on first use and kept until Dispose, and
 * the whitelist is set on that shared engine before each recognition.
 */
using Microsoft.Extensions.Logging;
using Nortadex.Core.PDF;
using PDFtoImage;
using SkiaSharp;
using Tesseract;

namespace Nortadex.Core.Benchmark;

/// <summary>
/// Compare force brute Tesseract vs Windows OCR sur toutes les variantes d'image.
/// Retourne un rapport détaillé par variante avec scores et temps.
/// </summary>
public sealed class OcrBenchmark : IDisposable
{
    /// <summary>
    /// Folder holding the Tesseract language data; it is checked only when the engine is first
    /// created, not in the constructor.
    /// </summary>
    private readonly string _tessDataPath;
    private readonly ILogger _logger;
    /// <summary>
    /// Created by GetEngine on first use and released by Dispose, which resets it so that a later
    /// call would create a new engine.
    /// </summary>
    private TesseractEngine? _engine;

    public OcrBenchmark(string tessDataPath, ILogger? logger = null)
    {
        _tessDataPath = tessDataPath;
        // A missing logger falls back to a no-op logger, so the logging calls below need no null
        // checks.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    /// <summary>
    /// Pipeline complet de zone : rasterisation du bloc (EXACTEMENT comme le Worker
    /// en prod) → recadrage → upscale → ajout bordure → variants → OCR Tess/Windows.
    /// </summary>
    public async Task<OcrBenchmarkReport> ProfileZoneAsync(
        string pdfPath, int pageNumber,
        double x, double y, double w, double h,
        ZoneOcrProfile profile = ZoneOcrProfile.Text,
        OcrPreprocessingConfig? config = null)
    {
        config ??= OcrPreprocessingConfig.Default;

        var report = new OcrBenchmarkReport
        {
            PdfPath     = pdfPath,
            PageNumber  = pageNumber,
            ZoneProfile = profile.ToString(),
            RunAt       = DateTime.UtcNow
        };

        // ── 1. Rasterisation de la page entière (dpi 300 — identique à la prod) ──
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The whole file is read and passed to the renderer as Base64; pageNumber is 1-based here
        // and is converted to a 0-based index below.
        string base64 = Convert.ToBase64String(File.ReadAllBytes(pdfPath));

        using var fullBitmap = PDFtoImage.Conversion.ToImage(
            base64,
            pageNumber - 1,
            null,
            new RenderOptions(Dpi: 300));

        // ── 2. Recadrage sur le bloc normalisé (coordonnées 0-1) ──
        int px = Math.Max(0, (int)(x * fullBitmap.Width));
        // Width and height are clamped so the crop never runs past the right or bottom edge and is
        // at least one pixel; e.g. on a 2480-pixel-wide page, x = 0.9 and w = 0.2 give px = 2232
        // and pw = min(496, 248) = 248.
        int py = Math.Max(0, (int)(y * fullBitmap.Height));
        int pw = Math.Max(1, Math.Min((int)(w * fullBitmap.Width),  fullBitmap.Width  - px));
        int ph = Math.Max(1, Math.Min((int)(h * fullBitmap.Height), fullBitmap.Height - py));

        using var cropped = new SKBitmap(pw, ph, false);
        // Drawing the source rectangle onto a destination of the same size copies the zone pixel
        // for pixel.
        using (var canvas = new SKCanvas(cropped))
            canvas.DrawBitmap(fullBitmap,
                new SKRect(px, py, px + pw, py + ph),
                new SKRect(0, 0, pw, ph));

        // ── 3. Upscale si trop petit (même logique que ExtractFromZoneAsync prod) ──
        // Cible large pour les codes courts ("P32", "No.202600006"…).
        const int minDim = 600;
        var toProcess = cropped;
        bool scaledOwned = false;

        if (pw < minDim || ph < minDim)
        {
            // The larger of the two ratios is used, so both sides reach at least 600 pixels and
            // the aspect ratio is kept; e.g. a 300×100 crop gets factor max(2, 6) = 6 and becomes
            // 1800×600.
            float scaleF = Math.Max((float)minDim / pw, (float)minDim / ph);
            toProcess    = cropped.Resize(
                new SKImageInfo((int)(pw * scaleF), (int)(ph * scaleF)),
                new SKSamplingOptions(SKCubicResampler.Mitchell))!;
            // Marks the resized bitmap as owned here so it is disposed at the end; the crop itself
            // is disposed by its using declaration.
            scaledOwned = true;
        }

        // ── 4. Ajout bordure blanche 12px — identique au Worker ──
        var withBorder = ImagePreprocessingPipeline.AddBorder(toProcess, 12);
        report.ImageSizePx = $"{withBorder.Width}×{withBorder.Height}";
        // RenderMs covers file reading, rasterization, crop, upscale and border, and is taken
        // before the variants are generated.
        report.RenderMs    = sw.ElapsedMilliseconds;

        // ── 5. Variants wide-crop (thresholds doux) — identiques à la prod ──
        var variants = ImagePreprocessingPipeline.GenerateVariants(withBorder, false, config);

        // The profile's whitelist limits the characters Tesseract may return; it is not passed to
        // Windows OCR.
        string whitelist = ZoneOcrWhitelists.For(profile);
        var entries      = new List<OcrVariantResult>();

        // Because the engine is fetched before the loop, a missing tessdata folder makes this
        // method throw instead of being recorded as a per-variant error.
        var tessEngine = GetEngine();

        foreach (var variant in variants)
        {
            var entry = new OcrVariantResult { VariantName = variant.VariantName.ToString() };

            // ─ Tesseract ─
            var swTess = System.Diagnostics.Stopwatch.StartNew();
            // A failure in one engine is stored as that entry's error message and leaves its score
            // at 0, so the other engine and the later variants still run.
            try
            {
                entry.TessText  = RunTesseract(tessEngine, variant.Bitmap, whitelist);
                entry.TessScore = OcrResultScorer.Score(new OcrResult {
                    Engine     = "Tesseract",
                    VariantName = entry.VariantName,
                    RawText    = entry.TessText
                }).Score;
            }
            catch (Exception ex) { entry.TessError = ex.Message; }
            entry.TessMsElapsed = swTess.ElapsedMilliseconds;

            // ─ Windows OCR ─
            var swWin = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                entry.WinText  = await WindowsOcrEngine.RecognizeAsync(variant.Bitmap);
                entry.WinScore = OcrResultScorer.Score(new OcrResult {
                    Engine      = "Windows",
                    VariantName = entry.VariantName,
                    RawText     = entry.WinText
                }).Score;
            }
            catch (Exception ex) { entry.WinError = ex.Message; }
            entry.WinMsElapsed = swWin.ElapsedMilliseconds;

            // Ties go to Tesseract; when both engines fail, both scores are 0, so Tesseract is
            // named best along with its empty text.
            entry.BestEngine = entry.TessScore >= entry.WinScore ? "Tesseract" : "Windows";
            entry.BestScore  = Math.Max(entry.TessScore, entry.WinScore);
            entry.BestText   = entry.TessScore >= entry.WinScore ? entry.TessText : entry.WinText;

            entries.Add(entry);
            _logger.LogDebug(
                "[BENCH] {Variant} | Tess={Ts:F1} ({Tms}ms) | Win={Ws:F1} ({Wms}ms) | Winner={W} | \"{Text}\"",
                variant.VariantName,
                entry.TessScore, entry.TessMsElapsed,
                entry.WinScore,  entry.WinMsElapsed,
                entry.BestEngine,
                (entry.BestText ?? "").Replace('\n', ' ').Truncate(60));
        }

        // Nettoyage bitmaps
        foreach (var v in variants) v.Bitmap.Dispose();
        // The bordered image is released after its variants; the upscaled image is released only
        // when it was created here, because otherwise it is the crop owned by its using
        // declaration.
        withBorder.Dispose();
        if (scaledOwned) toProcess.Dispose();

        report.Variants = entries;

        // The winner is the entry with the highest BestScore among those with non-blank best text;
        // OrderByDescending is stable, so equal scores keep the earlier variant. When no entry
        // qualifies, the report holds "none" and a score of 0.
        var winner        = entries.Where(e => !string.IsNullOrWhiteSpace(e.BestText))
                                   .OrderByDescending(e => e.BestScore)
                                   .FirstOrDefault();
        report.WinnerVariant = winner?.VariantName ?? "none";
        report.WinnerEngine  = winner?.BestEngine  ?? "none";
        report.WinnerScore   = winner?.BestScore   ?? 0;
        report.WinnerText    = winner?.BestText    ?? string.Empty;

        // Every entry names one of the two engines as best, so the two counts always add up to the
        // number of variants.
        int tessWins = entries.Count(e => e.BestEngine == "Tesseract");
        int winWins  = entries.Count(e => e.BestEngine == "Windows");
        report.TesseractWinsCount = tessWins;
        report.WindowsWinsCount   = winWins;

        _logger.LogInformation(
            "[BENCH] Zone ({X:F2},{Y:F2},{W:F2},{H:F2}) — " +
            "Winner={Variant}/{Engine} score={Score:F1} | Tess won {TW}/{N} | Win won {WW}/{N}",
            x, y, w, h,
            report.WinnerVariant, report.WinnerEngine, report.WinnerScore,
            tessWins, entries.Count, winWins, entries.Count);

        return report;
    }

    /// <summary>
    /// Tesseract reads the bitmap through a uniquely named temporary PNG file, which the finally
    /// block deletes even when encoding or recognition throws.
    /// </summary>
    private static string RunTesseract(TesseractEngine engine, SKBitmap bitmap, string whitelist)
    {
        string tmp = Path.Combine(Path.GetTempPath(), $"bench_{Guid.NewGuid()}.png");
        try
        {
            using var img  = SKImage.FromBitmap(bitmap);
            using var data = img.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(tmp, data.ToArray());

            using var pix  = Pix.LoadFromFile(tmp);

            // The whitelist is set on every call and cleared to an empty string when none is
            // given, so a previous zone's whitelist does not carry over on the shared engine.
            if (!string.IsNullOrEmpty(whitelist))
                engine.SetVariable("tessedit_char_whitelist", whitelist);
            else
                engine.SetVariable("tessedit_char_whitelist", "");

            // SingleBlock treats the image as one uniform block of text; the result is trimmed,
            // and null becomes an empty string.
            using var page = engine.Process(pix, PageSegMode.SingleBlock);
            return page.GetText()?.Trim() ?? string.Empty;
        }
        finally
        {
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    /// <summary>
    /// Creates the engine once with French and English data and reuses it for all later calls until
    /// Dispose.
    /// </summary>
    private TesseractEngine GetEngine()
    {
        if (_engine is null)
        {
            if (!Directory.Exists(_tessDataPath))
                throw new DirectoryNotFoundException("tessdata introuvable : " + _tessDataPath);
            _engine = new TesseractEngine(_tessDataPath, "fra+eng", EngineMode.Default);
        }
        return _engine;
    }

    /// <summary>
    /// Setting the field to null after disposing makes a second Dispose harmless.
    /// </summary>
    public void Dispose()
    {
        _engine?.Dispose();
        _engine = null;
    }
}

/// <summary>
/// Holds one zone benchmark: its inputs, the bordered image size, render time, per-variant results,
/// the overall winner and each engine's win count.
/// </summary>
public class OcrBenchmarkReport
{
    public string PdfPath { get; set; } = "";
    public int PageNumber { get; set; }
    public string ZoneProfile { get; set; } = "";
    public DateTime RunAt { get; set; }
    public string ImageSizePx { get; set; } = "";
    public long RenderMs { get; set; }

    public List<OcrVariantResult> Variants { get; set; } = new();

    public string WinnerVariant { get; set; } = "";
    public string WinnerEngine  { get; set; } = "";
    public float  WinnerScore   { get; set; }
    public string WinnerText    { get; set; } = "";

    public int TesseractWinsCount { get; set; }
    public int WindowsWinsCount   { get; set; }
}

/// <summary>
/// One variant's outcome from both engines; the error fields stay null when that engine succeeded.
/// </summary>
public class OcrVariantResult
{
    public string VariantName { get; set; } = "";

    public string  TessText      { get; set; } = "";
    public float   TessScore     { get; set; }
    public long    TessMsElapsed { get; set; }
    public string? TessError     { get; set; }

    public string  WinText       { get; set; } = "";
    public float   WinScore      { get; set; }
    public long    WinMsElapsed  { get; set; }
    public string? WinError      { get; set; }

    public string BestEngine { get; set; } = "";
    public float  BestScore  { get; set; }
    public string? BestText  { get; set; }
}

internal static class StringExtensions
{
    /// <summary>
    /// Cuts the string to maxLen characters and appends an ellipsis, so a cut result is maxLen + 1
    /// characters long; shorter strings are returned unchanged.
    /// </summary>
    public static string Truncate(this string s, int maxLen)
        => s.Length > maxLen ? s[..maxLen] + "…" : s;
}
