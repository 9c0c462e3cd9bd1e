using SkiaSharp;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Nortadex.Tests;

/// <summary>PDFs and images made by the tests themselves.</summary>
public static class TestPdfs
{
    /// <summary>Debian's trained data, or NORTADEX_TESSDATA when set.</summary>
    public static string TessData =>
        Environment.GetEnvironmentVariable("NORTADEX_TESSDATA") ?? "/usr/share/tesseract-ocr/5/tessdata";

    /// <summary>An A4 text PDF: each line drawn at (x, y) in points from the top left.</summary>
    public static byte[] TextPdf(params (double X, double Y, string Text)[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        foreach (var (x, y, text) in lines)
            page.AddText(text, 12, new PdfPoint(x, page.PageSize.Height - y), font);
        return builder.Build();
    }

    /// <summary>
    /// A scanned-looking A4 PDF: one page that is only a 200 DPI image of the given lines, each
    /// drawn at (x, y) in points from the top left.
    /// </summary>
    public static byte[] ScannedPdf(params (double X, double Y, string Text)[] lines)
    {
        const double scale = 200.0 / 72.0;
        using var bitmap = new SKBitmap((int)(595 * scale), (int)(842 * scale));
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.FromFamilyName("DejaVu Sans"), (float)(14 * scale)))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            canvas.Clear(SKColors.White);
            foreach (var (x, y, text) in lines)
                canvas.DrawText(text, (float)(x * scale), (float)(y * scale), SKTextAlign.Left, font, paint);
        }
        using var image = SKImage.FromBitmap(bitmap);
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);

        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        page.AddPng(png.ToArray(), new PdfRectangle(0, 0, page.PageSize.Width, page.PageSize.Height));
        return builder.Build();
    }

    public static string Save(byte[] pdf, string folder, string name)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, pdf);
        return path;
    }

    public static string TempFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "nortadex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
