/*
 * Checks the OCR and image code on generated inputs. OcrProcessor reads a region of a scanned
 * page, the adaptive black-and-white variant keeps its text, and PdfOptimizer rebuilds a large
 * JPEG page. A missing tessdata folder must make each read fail on its own, without leaving later
 * reads stuck.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Nortadex.Core.PDF;
using Nortadex.Tests;
using SkiaSharp;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace Nortadex.Core.Tests;

public class OcrTests
{
    [Fact]
    public async Task ExtractRegionText_reads_the_amount_drawn_in_a_page_image()
    {
        var dir = TestPdfs.TempFolder();
        var pdf = TestPdfs.Save(TestPdfs.ScannedPdf((72, 100, "Facture FA-2024-001"), (72, 200, "Total 1234,56")), dir, "scan.pdf");
        using var ocr = new OcrProcessor(NullLogger<OcrProcessor>.Instance, TestPdfs.TessData);

        // The zone starts at 200/842 − 0.03 ≈ 0.2075 and is 0.05 tall. It covers the "Total
        // 1234,56" line whose baseline is at 200 points.
        var (text, score) = await ocr.ExtractRegionTextAsync(pdf, 1, 0.1, 200 / 842.0 - 0.03, 0.5, 0.05, ZoneOcrProfile.Text);

        Assert.Contains("1234,56", text);
        Assert.True(score > 0.5f);
    }

    [Fact]
    public void AdaptiveBW_keeps_pure_black_text_on_white()
    {
        using var page = new SKBitmap(200, 60);
        using (var canvas = new SKCanvas(page))
        using (var font = new SKFont(SKTypeface.FromFamilyName("DejaVu Sans"), 30) { Edging = SKFontEdging.Alias })
        using (var paint = new SKPaint { Color = SKColors.Black })
        {
            canvas.Clear(SKColors.White);
            canvas.DrawText("1234,56", 10, 45, SKTextAlign.Left, font, paint);
        }

        // `only` limits the output to the single AdaptiveBW variant.
        var variant = Assert.Single(ImagePreprocessingPipeline.GenerateVariants(page, only: [VariantType.AdaptiveBW]));

        // Both pure black and pure white remain after thresholding, so the text was neither lost
        // nor turned into a flat fill.
        Assert.Contains(variant.Bitmap!.Pixels, p => p.Red == 0);
        Assert.Contains(variant.Bitmap.Pixels, p => p.Red == 255);
        variant.Dispose();
    }

    [Fact]
    public void PrepareForEmbed_rebuilds_a_large_300_dpi_scan_as_a_well_formed_pdf()
    {
        var random = new Random(7);
        using var scan = new SKBitmap(1500, 1500);
        // Seeded random grey noise that compresses poorly as JPEG. Drawing 1500 pixels over 360
        // points (5 inches) gives 300 dpi.
        scan.Pixels = Enumerable.Range(0, 1500 * 1500).Select(_ => { var v = (byte)random.Next(256); return new SKColor(v, v, v); }).ToArray();
        using var jpeg = SKImage.FromBitmap(scan).Encode(SKEncodedImageFormat.Jpeg, 100);
        var builder = new PdfDocumentBuilder();
        builder.AddPage(360, 360).AddJpeg(jpeg.ToArray(), new PdfRectangle(0, 0, 360, 360));
        var original = builder.Build();

        var result = PdfOptimizer.PrepareForEmbed(original);

        Assert.True(result.Optimized, result.Reason);
        var text = System.Text.Encoding.Latin1.GetString(result.Bytes);
        // The rebuilt bytes contain exactly two streams that end in "\nendstream\nendobj".
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(text, "\nendstream\nendobj").Count);
    }

    [Fact]
    public async Task A_missing_tessdata_folder_fails_each_read_without_blocking_the_next()
    {
        var dir = TestPdfs.TempFolder();
        var pdf = TestPdfs.Save(TestPdfs.ScannedPdf((72, 200, "Total 1234,56")), dir, "scan.pdf");
        using var ocr = new OcrProcessor(NullLogger<OcrProcessor>.Instance, Path.Combine(dir, "absent"));

        // Four reads, one after another, each limited to 30 seconds. If a failed read left a later
        // one waiting, WaitAsync would throw TimeoutException.
        for (int i = 0; i < 4; i++)
            await Task.Run(async () => { try { await ocr.ExtractRegionTextLegacyAsync(pdf, 1, 0.1, 0.2, 0.5, 0.05); } catch (DirectoryNotFoundException) { } })
                .WaitAsync(TimeSpan.FromSeconds(30));
    }
}
