/*
 * Decides whether a PDF is embedded unchanged or rebuilt as a smaller image-only PDF.
 * PrepareForEmbed hashes the input and classifies it with Classify, which uses PdfPig. Only large
 * scanned files at 300 dpi or more go further: each page is rendered at TargetDpi, turned into
 * grayscale when it looks gray, and encoded as JPEG. ImagePdfWriter.Build then assembles those
 * pages into a new file, which is kept only if it saves enough bytes and PdfPig reads back the
 * same page count. Every early exit and every exception thrown inside the try block go through the
 * local Keep, which returns the original bytes.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using PDFtoImage;
using SkiaSharp;
using UglyToad.PdfPig;

namespace Nortadex.Core.PDF;

/// <summary>
/// Optimisation conservative du PDF AVANT incrustation dans le .nxt.
///
/// Règles : on ne touche QUE les PDF scannés de grande taille. Tout le reste
/// (PDF natif ou mixte, PDF sans image, petit fichier, source sous 300 dpi,
/// gain insuffisant) est incrusté à l'identique.
/// Toute anomalie = incruster l'original.
/// </summary>
public static class PdfOptimizer
{
    /// <summary>Seuil de taille minimal pour déclencher l'optimisation (2 Mo).</summary>
    public const long MinSizeBytes = 2L * 1024 * 1024;

    /// <summary>Résolution source minimale : en dessous, le PDF est incrusté tel quel.</summary>
    public const double MinSourceDpi = 300.0;

    /// <summary>L'optimisation est gardée seulement si elle économise au moins cette part.</summary>
    public const double MinSavingRatio = 0.20;
    /// <summary>
    /// Resolution used to render every page; it equals MinSourceDpi, so a 300 dpi source is
    /// rendered at the same resolution and any saving comes from JPEG encoding alone.
    /// </summary>
    public const int TargetDpi = 300;
    public const int JpegQuality = 90;

    /// <summary>GRAY : pixel considéré gris si les écarts R/G/B restent sous ce seuil.</summary>
    private const int GrayMaxChannelDelta = 14;

    public static PdfOptimizeResult PrepareForEmbed(byte[] original, ILogger? log = null)
    {
        var total = Stopwatch.StartNew();
        var origSha = Sha256(original);

        // Shares origSha and the total stopwatch with the caller; both hashes are origSha and the
        // ratio is 0, and TotalMs is read when Keep is called.
        PdfOptimizeResult Keep(PdfClassification cls, int pages, double dpi, long clsMs, string reason) => new()
        {
            Bytes = original, Optimized = false, Compression = "None", Classification = cls,
            OriginalSha256 = origSha, EmbeddedSha256 = origSha,
            OriginalSize = original.Length, EmbeddedSize = original.Length, CompressionRatio = 0,
            PageCount = pages, SourceDpi = dpi, Reason = reason,
            ClassifyMs = clsMs, OptimizeMs = 0, TotalMs = total.ElapsedMilliseconds,
        };

        try
        {
            log?.LogInformation("[PDFSIZE] Optimization START | original={Size:F2}MB", original.Length / (1024.0 * 1024));

            // 1) Classification via PdfPig : natif, scanné, mixte, nombre d'images, dpi médian
            var classSw = Stopwatch.StartNew();
            // A PDF that PdfPig cannot parse throws here and reaches the catch block, so it is
            // embedded as the original.
            var (cls, pageCount, textPages, imageCount, medianDpi, pageSizesPt) = Classify(original);
            classSw.Stop();
            log?.LogInformation("[PDFSIZE] Classification | type={Cls} pages={P} textPages={T} images={I} medianDpi={D:F0} ({Ms}ms)",
                cls, pageCount, textPages, imageCount, medianDpi, classSw.ElapsedMilliseconds);

            // The gates run from cheapest to dearest, so rendering happens only when all four
            // pass.
            if (cls != PdfClassification.ScannedPdf)
                return Keep(cls, pageCount, medianDpi, classSw.ElapsedMilliseconds, $"non-scanne ({cls})");
            if (imageCount == 0)
                return Keep(cls, pageCount, medianDpi, classSw.ElapsedMilliseconds, "aucune image");
            // MinSizeBytes / (1024 * 1024) is 2, so the reason reads "< 2 MB".
            if (original.Length < MinSizeBytes)
                return Keep(cls, pageCount, medianDpi, classSw.ElapsedMilliseconds, $"< {MinSizeBytes / (1024 * 1024)} MB");

            // Source sous le dpi minimal : pas touchée
            if (medianDpi < MinSourceDpi)
                return Keep(cls, pageCount, medianDpi, classSw.ElapsedMilliseconds,
                    $"dpi source {medianDpi:F0} < {MinSourceDpi}");

            // 2) Rendu 300 dpi puis encodage JPEG page par page
            var optSw = Stopwatch.StartNew();
            // Conversion.ToImage takes the PDF as a base64 string, so the file is encoded once and
            // reused for every page.
            var pdfBase64 = Convert.ToBase64String(original);
            var opts = new RenderOptions(
                Dpi: TargetDpi,
                WithAnnotations: false,
                WithFormFill: false,
                WithAspectRatio: false,
                Rotation: PdfRotation.Rotate0,
                AntiAliasing: PdfAntiAliasing.All);

            var pageImages = new List<(byte[] Jpeg, int W, int H, bool Gray, double WPt, double HPt)>(pageCount);
            // The encoder is probed once per call rather than once per page.
            bool keepGraySupported = GrayJpegSupported();
            for (int i = 0; i < pageCount; i++)
            {
                // Pages are zero-based here, and index i also selects pageSizesPt[i], so pages
                // stay matched to the sizes PdfPig read.
                using var bmp = Conversion.ToImage(pdfBase64, i, null, opts);
                var outBmp = bmp;
                bool isGray = false;
                if (keepGraySupported && IsEffectivelyGray(bmp))
                {
                    // If Copy returns null the color bitmap is kept and the page is written as
                    // RGB.
                    var gray = bmp.Copy(SKColorType.Gray8);
                    if (gray != null) { outBmp = gray; isGray = true; }
                }

                using var skImage = SKImage.FromBitmap(outBmp);
                using var jpegData = skImage.Encode(SKEncodedImageFormat.Jpeg, JpegQuality)
                    ?? throw new InvalidOperationException("encodage JPEG impossible");
                // W and H are pixel sizes while WPt and HPt are the source page size in points, so
                // the image fills the original MediaBox.
                pageImages.Add((jpegData.ToArray(), outBmp.Width, outBmp.Height, isGray,
                    pageSizesPt[i].W, pageSizesPt[i].H));
                // Only bmp has a using declaration, so the Gray8 copy must be disposed by hand.
                if (!ReferenceEquals(outBmp, bmp)) outBmp.Dispose();
            }

            var outputPdf = ImagePdfWriter.Build(pageImages);
            optSw.Stop();

            // For example, 10 MB shrunk to 7 MB gives a ratio of 0.30 and is kept, while 8.5 MB
            // gives 0.15 and is rejected; a larger output gives a negative ratio and is also
            // rejected.
            var ratio = 1.0 - (double)outputPdf.Length / original.Length;
            log?.LogInformation("[PDFSIZE] Optimize | original={O:F2}MB | optimized={N:F2}MB | saved={S:P1} | {Ms}ms",
                original.Length / (1024.0 * 1024), outputPdf.Length / (1024.0 * 1024), ratio, optSw.ElapsedMilliseconds);

            if (ratio < MinSavingRatio)
                return Keep(cls, pageCount, medianDpi, classSw.ElapsedMilliseconds,
                    $"gain {ratio:P0} < {MinSavingRatio:P0}");

            // Verif PdfPig du PDF rebati : compte de pages
            using (var doc = PdfDocument.Open(outputPdf))
                if (doc.NumberOfPages != pageCount)
                    throw new InvalidOperationException("nombre de pages divergent après optimisation");

            var result = new PdfOptimizeResult
            {
                Bytes = outputPdf,
                Optimized = true,
                Compression = "ScanDownsample",
                Classification = cls,
                OriginalSha256 = origSha,
                EmbeddedSha256 = Sha256(outputPdf),
                OriginalSize = original.Length,
                EmbeddedSize = outputPdf.Length,
                CompressionRatio = ratio,
                PageCount = pageCount,
                SourceDpi = medianDpi,
                Reason = $"scan {medianDpi:F0}dpi -> {TargetDpi}dpi",
                ClassifyMs = classSw.ElapsedMilliseconds,
                OptimizeMs = optSw.ElapsedMilliseconds,
                TotalMs = total.ElapsedMilliseconds,
            };
            log?.LogInformation("[PDFSIZE] Optimization END | total={Ms}ms | ratio={R:P1}", result.TotalMs, result.CompressionRatio);
            return result;
        }
        catch (Exception ex)
        {
            log?.LogWarning(ex, "[PDFSIZE] Optimization FAILED -> embed de l'original");
            // The classification done before the failure is discarded: the result reports Unknown
            // with 0 pages and 0 dpi.
            return Keep(PdfClassification.Unknown, 0, 0, 0, "echec : " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the classification, the page, text-page and image counts, the median image dpi and
    /// each page's size in points.
    /// </summary>
    private static (PdfClassification, int, int, int, double, List<(double W, double H)>) Classify(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        var pageCount = doc.NumberOfPages;
        int textPages = 0, imageCount = 0;
        var dpis = new List<double>();
        var pageSizesPt = new List<(double W, double H)>(pageCount);

        foreach (var page in doc.GetPages())
        {
            pageSizesPt.Add((page.Width, page.Height)); // taille de page en points
            // A page counts as text when its trimmed text has at least 50 characters.
            if (page.Text.Trim().Length >= 50) textPages++;
            foreach (var img in page.GetImages())
            {
                imageCount++;
                try
                {
                    // Dpi is pixel width divided by display width in inches, at 72 points per
                    // inch; 2480 samples over 595.3 pt is about 300 dpi. Images with zero width,
                    // or whose properties throw, add no dpi value but are still counted.
                    if (img.Bounds.Width > 0)
                        dpis.Add(img.WidthInSamples / (img.Bounds.Width / 72.0));
                }
                catch { }
            }
        }

        // A file with no text pages is scanned, one where every page has text is native, and
        // anything between is mixed.
        var cls = pageCount == 0 ? PdfClassification.Unknown
                : textPages == pageCount ? PdfClassification.NativePdf
                : textPages == 0 ? PdfClassification.ScannedPdf
                : PdfClassification.MixedPdf;

        // For an even count this takes the upper middle value: [150, 300] gives 300. With no
        // measured images it is 0, which then fails the dpi gate.
        var medianDpi = dpis.Count == 0 ? 0 : dpis.OrderBy(d => d).ElementAt(dpis.Count / 2);
        return (cls, pageCount, textPages, imageCount, medianDpi, pageSizesPt);
    }

    /// <summary>
    /// Détection effective-gris : vrai si l'écart moyen entre les canaux R/G/B,
    /// mesuré sur un échantillon de pixels, reste sous le seuil.
    /// </summary>
    private static bool IsEffectivelyGray(SKBitmap bmp)
    {
        long sumDelta = 0;
        int n = 0;
        int total = bmp.Width * bmp.Height;
        // A 2480 × 3508 page has 8,699,840 pixels, so step is 434 and about 20,046 pixels are
        // sampled.
        int step = Math.Max(1, total / 20_000); // échantillon d'environ 20 000 pixels
        for (int i = 0; i < total; i += step)
        {
            // The linear index is split into column and row.
            var px = bmp.GetPixel(i % bmp.Width, i / bmp.Width);
            sumDelta += Math.Max(Math.Abs(px.Red - px.Green),
                        Math.Max(Math.Abs(px.Green - px.Blue), Math.Abs(px.Red - px.Blue)));
            n++;
        }
        double avgDelta = n > 0 ? (double)sumDelta / n : 0;
        // An empty bitmap gives n = 0 and counts as not gray.
        return n > 0 && avgDelta < GrayMaxChannelDelta;
    }

    /// <summary>Vrai si l'encodeur JPEG du moteur accepte Gray8 (sinon RGB d'office).</summary>
    private static bool GrayJpegSupported()
    {
        try
        {
            // Encodes an 8×8 Gray8 bitmap; a null or empty result, or any exception, means pages
            // stay RGB.
            using var probe = new SKBitmap(8, 8, SKColorType.Gray8, SKAlphaType.Opaque);
            using var img = SKImage.FromBitmap(probe);
            using var data = img.Encode(SKEncodedImageFormat.Jpeg, 80);
            return data != null && data.Size > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Lowercase hexadecimal SHA-256, 64 characters long.
    /// </summary>
    public static string Sha256(byte[] data)
        => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}

/// <summary>
/// Ecrit un PDF minimal contenant des images JPEG (xref exact pour byte-offsets).
/// Zéro transcodage : les JPEG sont insérés tels quels.
/// </summary>
internal static class ImagePdfWriter
{
    /// <summary>
    /// Object 1 is the catalog and object 2 the page tree; page i uses objects 3+3i for the page,
    /// 4+3i for its content and 5+3i for its image. Objects are written in id order, so offs lines
    /// up with xref entries 1 to n.
    /// </summary>
    public static byte[] Build(List<(byte[] Jpeg, int W, int H, bool Gray, double WPt, double HPt)> pages)
    {
        var ms = new MemoryStream();
        var offs = new List<long>();
        void S(string s) { var b = Encoding.ASCII.GetBytes(s); ms.Write(b, 0, b.Length); }
        // Records the byte offset before the object header, as the xref table requires.
        void Obj(int id, Action body) { offs.Add(ms.Position); S($"{id} 0 obj\n"); body(); S("\nendobj\n"); }

        S("%PDF-1.4\n");
        ms.Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }, 0, 6); // commentaire binaire

        int n = pages.Count;
        Obj(1, () => S("<< /Type /Catalog /Pages 2 0 R >>"));
        // With two pages the Kids array is "3 0 R 6 0 R".
        Obj(2, () => S($"<< /Type /Pages /Count {n} /Kids [{string.Join(" ", Enumerable.Range(0, n).Select(i => $"{3 + 3 * i} 0 R"))}] >>"));

        for (int i = 0; i < n; i++)
        {
            var p = pages[i];
            int pid = 3 + 3 * i, ptid = 4 + 3 * i, iid = 5 + 3 * i;
            var inv = CultureInfo.InvariantCulture;
            // The invariant culture keeps a dot as the decimal separator, which PDF syntax needs.
            var pw = p.WPt.ToString("F2", inv); var ph = p.HPt.ToString("F2", inv);
            Obj(pid, () => S($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {pw} {ph}] /Contents {ptid} 0 R /Resources << /XObject << /Im0 {iid} 0 R >> >> >>"));
            // The cm operator scales the unit-square image to the full page size before Do paints
            // it.
            var content = Encoding.ASCII.GetBytes($"q {pw} 0 0 {ph} 0 0 cm /Im0 Do Q");
            Obj(ptid, () => { S($"<< /Length {content.Length} >>\nstream\n"); ms.Write(content, 0, content.Length); S("\nendstream"); });
            Obj(iid, () =>
            {
                // The color space must match the JPEG's channel count, which is set by the Gray
                // flag; DCTDecode lets the JPEG bytes be stored unchanged.
                S($"<< /Type /XObject /Subtype /Image /Width {p.W} /Height {p.H} /ColorSpace /{(p.Gray ? "DeviceGray" : "DeviceRGB")} /BitsPerComponent 8 /Filter /DCTDecode /Length {p.Jpeg.Length} >>\nstream\n");
                ms.Write(p.Jpeg, 0, p.Jpeg.Length); S("\nendstream");
            });
        }

        long xrefPos = ms.Position;
        // Adds one for free entry 0: a single page writes 5 objects, so Size is 6.
        int total = offs.Count + 1;
        S($"xref\n0 {total}\n0000000000 65535 f \n");
        // Each entry is exactly 20 bytes, including the space before the newline, as the xref
        // format requires.
        foreach (long o in offs) S($"{o:D10} 00000 n \n");
        // startxref holds the byte offset of the xref keyword, recorded before the table was
        // written.
        S($"trailer\n<< /Size {total} /Root 1 0 R >>\nstartxref\n{xrefPos}\n%%EOF\n");
        return ms.ToArray();
    }
}
