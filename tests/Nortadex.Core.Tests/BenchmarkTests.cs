/*
 * Checks the OCR benchmark. A ground-truth CSV describes zones of a generated scanned invoice,
 * BenchmarkRunner reads each zone and reports matches, errors and accuracy. The file also checks
 * how GroundTruthReader parses CSV rows and how OcrBenchmark scores preprocessing variants for one
 * zone. The constructor writes facture.pdf into the folder on every run. RunAsync adds a fresh CSV
 * next to it, so rows can name that file by its bare name.
 */
using Nortadex.Core.Benchmark;
using Nortadex.Core.PDF;
using Nortadex.Tests;

namespace Nortadex.Core.Tests;

public class BenchmarkTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and its own copy
    /// of facture.pdf.
    /// </summary>
    private readonly string _folder = TestPdfs.TempFolder();

    /// <summary>A scanned invoice: one value alone on each line, its baseline at y points.</summary>
    public BenchmarkTests() => TestPdfs.Save(TestPdfs.ScannedPdf(
        (72, 100, "FA-2024-001"), (72, 150, "25/03/2024"), (72, 200, "1 234,56"), (72, 250, "Audit annuel")),
        _folder, "facture.pdf");

    /// <summary>The zone of the line whose baseline is at y points, as CSV coordinates.</summary>
    private static string Zone(double y) =>
        FormattableString.Invariant($"0.1,{(y - 18) / 842:F4},0.4,{26 / 842.0:F4}");

    /// <summary>
    /// The CSV gets a new GUID name each time, so a test that runs twice (as the tolerance test
    /// does) never reads the other run's rows. The header is always written, and the caller's rows
    /// follow it.
    /// </summary>
    private async Task<BenchmarkReport> RunAsync(string csv, Action<BenchmarkConfig>? configure = null,
        IProgress<(int, int)>? progress = null)
    {
        var gt = Path.Combine(_folder, Guid.NewGuid() + ".csv");
        File.WriteAllText(gt, "filename,page,field_type,expected_value,x,y,w,h\n" + csv);
        var config = new BenchmarkConfig { GroundTruthPath = gt, PdfFolder = _folder, TessDataPath = TestPdfs.TessData };
        // The configure callback runs after the paths are set and before the runner is built, so
        // it can override any setting the runner reads.
        configure?.Invoke(config);
        using var runner = new BenchmarkRunner(config);
        return await runner.RunAsync(progress);
    }

    [Fact]
    public async Task RunAsync_reports_matches_errors_and_accuracy_for_both_versions()
    {
        var reports = new List<(int Done, int Total)>();
        // Zone(200) gives "0.1,0.2162,0.4,0.0309": it starts 18 points above the baseline at 200
        // and is 26 points tall, both as fractions of 842. The last row names a PDF that does not
        // exist.
        var report = await RunAsync(
            $"facture.pdf,1,Amount,1234.56,{Zone(200)}\n" +
            $"facture.pdf,1,Date,25/03/2024,{Zone(150)}\n" +
            $"facture.pdf,1,InvoiceNumber,FA-2024-001,{Zone(100)}\n" +
            $"facture.pdf,1,Text,Audit annuel,{Zone(250)}\n" +
            $"absente.pdf,1,Amount,1.00,{Zone(200)}\n",
            c => c.CompareWithV1 = true,
            new SynchronousProgress<(int, int)>(reports.Add));

        // The missing PDF does not throw. It becomes one of the five entries, with an error
        // message.
        Assert.Equal(5, report.TotalEntries);
        Assert.Equal(1, report.TotalErrors);
        Assert.Contains("introuvable", report.Entries.Single(e => e.FileName == "absente.pdf").Error);
        var read = report.Entries.Where(e => e.Error == null).ToList();
        Assert.All(read, e => Assert.True(e.MatchV2, $"{e.FieldType}: {e.RecognizedV2}"));
        // The scanned "1 234,56" is reported in normalized form.
        Assert.Equal("1234.56", read.Single(e => e.FieldType == "Amount").RecognizedV2);
        // Accuracy is 1.0 even with one error, so the entry that failed is not counted in it.
        Assert.Equal(1.0, report.AccuracyV2);
        Assert.Equal(4, report.AccuracyByFieldV2.Count);
        Assert.Empty(report.TopErrors);

        // V1 read the same zones; its figures follow from what it really read.
        var v1 = read.Count(e => e.MatchV1 == true) / (double)read.Count;
        Assert.Equal(v1, report.AccuracyV1);
        // Improvement is (1 − v1) / v1 × 100. For example, v1 = 0.5 gives 100, and v1 = 0 falls
        // back to 100.
        Assert.Equal(v1 > 0 ? (1.0 - v1) / v1 * 100 : 100.0, report.ImprovementPct!.Value, 6);
        // The last progress report is (5, 5). The failed entry counts toward both done and total.
        Assert.Equal((5, 5), reports.Max());
    }

    [Fact]
    public async Task Amount_tolerance_and_text_similarity_threshold_decide_a_match()
    {
        var csv = $"facture.pdf,1,Amount,1234.50,{Zone(200)}\nfacture.pdf,1,Text,Audit annuels,{Zone(250)}\n";

        // "1234.50" is 0.06 away from the "1234.56" that is read, so it fits within 0.1 but not
        // 0.01. "Audit annuels" against "Audit annuel" reaches a similarity of 0.9 but not 0.95.
        var loose = await RunAsync(csv, c => { c.AmountTolerance = 0.1; c.TextSimilarityThreshold = 0.9; });
        var strict = await RunAsync(csv, c => { c.AmountTolerance = 0.01; c.TextSimilarityThreshold = 0.95; });

        Assert.Equal(1.0, loose.AccuracyV2);
        Assert.Equal(0.0, strict.AccuracyV2);
        Assert.Equal(0.06, strict.Entries.Single(e => e.FieldType == "Amount").DistanceV2, 6);
        Assert.Equal(["1234.56", "Audit annuel"], strict.TopErrors.Select(e => e.Recognized).Order());
        // CompareWithV1 is not set here, so no V1 accuracy is reported.
        Assert.Null(strict.AccuracyV1);
    }

    [Fact]
    public void GroundTruthReader_skips_comments_header_and_bad_rows()
    {
        var template = Path.Combine(_folder, "template.csv");
        GroundTruthReader.WriteTemplate(template);
        // The generated template gives no data rows when read back.
        Assert.Empty(GroundTruthReader.Read(template));

        var csv = Path.Combine(_folder, "gt.csv");
        File.WriteAllLines(csv,
        [
            "# commentaire",
            "filename,page,field_type,expected_value,x,y,w,h",
            "a.pdf,2,Amount,12.50,0.1,0.2,0.3,0.4",
            "court.pdf,1,Amount,1.00,0.1,0.2,0.3",
            "coord.pdf,1,Amount,1.00,0.1,abc,0.3,0.4",
            "\"b,c.pdf\",x,Text,\"Dupont, Durand\",0.5,0.6,0.1,0.1,extra",
            "\"d.pdf\",\"3\",\"Date\",\"25/03/2024\",\"0.1\",\"0.2\",\"0.3\",\"0.4\"",
        ]);

        var rows = GroundTruthReader.Read(csv);

        // The row with seven columns and the row with "abc" as a coordinate are dropped. The
        // quoted "b,c.pdf" row is kept even though its page is "x" and it has an extra column. Its
        // commas inside quotes stay part of the field.
        Assert.Equal(["a.pdf", "b,c.pdf", "d.pdf"], rows.Select(r => r.FileName));
        Assert.Equal((3, "Date", "25/03/2024", 0.4), (rows[2].Page, rows[2].FieldType, rows[2].Expected, rows[2].H));
        Assert.Equal((2, "Amount", "12.50", 0.4), (rows[0].Page, rows[0].FieldType, rows[0].Expected, rows[0].H));
        // The unreadable page "x" is read as page 1.
        Assert.Equal((1, "Dupont, Durand"), (rows[1].Page, rows[1].Expected));
        // A missing file throws instead of returning an empty list.
        Assert.Throws<FileNotFoundException>(() => GroundTruthReader.Read(Path.Combine(_folder, "none.csv")));
    }

    [Fact]
    public async Task ProfileZone_scores_every_enabled_variant_on_both_engines()
    {
        using var bench = new OcrBenchmark(TestPdfs.TessData);

        // The same zone as Zone(200), given as numbers: the amount line of the invoice.
        var report = await bench.ProfileZoneAsync(Path.Combine(_folder, "facture.pdf"), 1,
            0.1, (200 - 18) / 842.0, 0.4, 26 / 842.0, ZoneOcrProfile.Number, OcrPreprocessingConfig.Fast);

        // The Fast configuration produces exactly these two variants, in this order.
        Assert.Equal(["Original", "GrayscaleContrast"], report.Variants.Select(v => v.VariantName));
        Assert.All(report.Variants, v =>
        {
            Assert.Contains("234,56", v.TessText);
            Assert.True(v.TessScore > 0);
            Assert.Equal("", v.WinText);      // the Windows OCR stand-in has no language
            Assert.Equal(0, v.WinScore);
        });
        Assert.Equal("Tesseract", report.WinnerEngine);
        Assert.Contains("234,56", report.WinnerText);
        // Tesseract wins on both variants, because the other engine returns empty text with a
        // score of 0.
        Assert.Equal((2, 0), (report.TesseractWinsCount, report.WindowsWinsCount));
        Assert.Equal("Number", report.ZoneProfile);
    }

    /// <summary>
    /// Runs the callback on the reporting thread. Unlike Progress&lt;T&gt;, which posts each report
    /// elsewhere, every report is recorded before RunAsync returns. The lock keeps calls from
    /// several threads from adding to the List at the same time.
    /// </summary>
    private sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value)
        {
            lock (this) report(value);
        }
    }
}
