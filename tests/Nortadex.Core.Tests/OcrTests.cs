using Microsoft.Extensions.Logging.Abstractions;
using Nortadex.Core.PDF;
using Nortadex.Tests;

namespace Nortadex.Core.Tests;

public class OcrTests
{
    [Fact]
    public async Task ExtractRegionText_reads_the_amount_drawn_in_a_page_image()
    {
        var dir = TestPdfs.TempFolder();
        var pdf = TestPdfs.Save(TestPdfs.ScannedPdf((72, 100, "Facture FA-2024-001"), (72, 200, "Total 1234,56")), dir, "scan.pdf");
        using var ocr = new OcrProcessor(NullLogger<OcrProcessor>.Instance, TestPdfs.TessData);

        var (text, score) = await ocr.ExtractRegionTextAsync(pdf, 1, 0.1, 200 / 842.0 - 0.03, 0.5, 0.05, ZoneOcrProfile.Text);

        Assert.Contains("1234,56", text);
        Assert.True(score > 0.5f);
    }
}
