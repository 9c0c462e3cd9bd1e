/*
 * Benchmarks OCR against a ground-truth CSV. It reads the entries through GroundTruthReader and
 * reads each entry's page region with the main extraction path (V2). When CompareWithV1 is set, it
 * also reads the region with the legacy path (V1) and passes non-text fields of both reads through
 * the same normalization. Each read is then scored against the expected value. Entries run
 * concurrently, capped by a semaphore at MaxParallelism, and their results gather in a
 * lock-guarded list. BuildReport then turns the list into accuracies, mean timings, relative gains
 * and the ten most frequent V2 mismatch patterns.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Nortadex.Core.Extraction;
using Nortadex.Core.Models;
using Nortadex.Core.PDF;

namespace Nortadex.Core.Benchmark;

/// <summary>
/// Exécute le benchmark ground truth : compare V2 (Tesseract) vs V1 (Windows.Media.Ocr).
/// Parallélisme configurable, progression reportée via callback.
/// </summary>
public sealed class BenchmarkRunner : IDisposable
{
    /// <summary>
    /// Supplies the paths, the parallelism cap, the V1 switch and the two thresholds that IsMatch
    /// uses to decide a match.
    /// </summary>
    private readonly BenchmarkConfig _config;
    /// <summary>
    /// One processor is built in the constructor and shared by every concurrent entry; Dispose
    /// releases it.
    /// </summary>
    private readonly OcrProcessor    _ocr;
    private readonly ILogger         _logger;

    public BenchmarkRunner(BenchmarkConfig config, ILogger? logger = null)
    {
        _config = config;
        // Falls back to a no-op logger so the logging calls below need no null checks.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _ocr    = new OcrProcessor(
            Microsoft.Extensions.Logging.Abstractions.NullLogger<OcrProcessor>.Instance,
            config.TessDataPath);
    }

    /// <summary>Lance le benchmark. Retourne le rapport complet.</summary>
    public async Task<BenchmarkReport> RunAsync(
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default)
    {
        // Read throws FileNotFoundException when the CSV is missing, so no OCR work starts in that
        // case.
        var entries = GroundTruthReader.Read(_config.GroundTruthPath);
        _logger.LogInformation("Benchmark démarré — {N} entrées, V1={V1}", entries.Count, _config.CompareWithV1);

        // Results are added in completion order, not CSV order, because entries finish
        // concurrently.
        var results = new List<BenchmarkEntryResult>();
        int done    = 0;

        // Limiter le nombre d'OCR simultanés
        var semaphore = new SemaphoreSlim(_config.MaxParallelism, _config.MaxParallelism);

        // A task starts for every entry at once, but each one waits on the semaphore, so at most
        // MaxParallelism entries run OCR together; a cancelled WaitAsync throws, WhenAll rethrows,
        // and no report is built.
        await Task.WhenAll(entries.Select(async entry =>
        {
            await semaphore.WaitAsync(ct);
            try
            {
                // Checked again after getting a slot, since cancellation may have arrived while
                // waiting.
                ct.ThrowIfCancellationRequested();
                var result = await ProcessEntryAsync(entry, ct);
                // List<T> is not thread-safe, so concurrent completions must add under the lock.
                lock (results) results.Add(result);
                // Interlocked gives each report a distinct count, though reports can arrive on
                // different threads.
                progress?.Report((Interlocked.Increment(ref done), entries.Count));
                return result;
            }
            finally { semaphore.Release(); }
        }));

        var report = BuildReport(results);
        // ImprovementPct stays null when V1 is skipped or has no results, so the gain is logged as
        // 0 then.
        _logger.LogInformation("Benchmark terminé — V2={V2:P1} | V1={V1} | {Imp:+0.0;-0.0;0}%",
            report.AccuracyV2,
            report.AccuracyV1.HasValue ? $"{report.AccuracyV1:P1}" : "n/a",
            report.ImprovementPct.GetValueOrDefault());

        return report;
    }

    // ── Traitement d'une entrée ───────────────────────────────────────────────

    private async Task<BenchmarkEntryResult> ProcessEntryAsync(
        GroundTruthEntry entry, CancellationToken ct)
    {
        // Identity fields are copied first so that even a failed entry appears in the report with
        // its file, page and field.
        var result = new BenchmarkEntryResult
        {
            FileName  = entry.FileName,
            Page      = entry.Page,
            FieldType = entry.FieldType,
            Expected  = entry.Expected
        };

        var pdfPath = Path.Combine(_config.PdfFolder, entry.FileName);
        if (!File.Exists(pdfPath))
        {
            // Setting Error leaves the entry out of every accuracy figure but counts it in
            // TotalErrors.
            result.Error = $"Fichier introuvable : {pdfPath}";
            _logger.LogWarning("Fichier introuvable : {F}", pdfPath);
            return result;
        }

        // Any field type other than the three listed, such as "Text", falls back to the text
        // profile and to FreeText below.
        var profile = entry.FieldType switch
        {
            "Amount"        => ZoneOcrProfile.Number,
            "Date"          => ZoneOcrProfile.Date,
            "InvoiceNumber" => ZoneOcrProfile.InvoiceNumber,
            _               => ZoneOcrProfile.Text
        };

        var fieldType = entry.FieldType switch
        {
            "Amount"        => FieldType.Amount,
            "Date"          => FieldType.Date,
            "InvoiceNumber" => FieldType.InvoiceNumber,
            _               => FieldType.FreeText
        };

        // ── V2 ───────────────────────────────────────────────────────────────
        var sw2 = Stopwatch.StartNew();
        try
        {
            // V2 : OCR Tesseract via ExtractRegionTextAsync, puis FieldNormalizationService.Normalize()
            var textRaw = (await _ocr.ExtractRegionTextAsync(
                pdfPath, entry.Page, entry.X, entry.Y, entry.W, entry.H,
                profile, 0.03)).Text;

            string v2;
            // Only Amount, Date and InvoiceNumber are normalized; FreeText keeps the raw OCR
            // string.
            if (fieldType != FieldType.FreeText)
            {
                // Amount/Date/InvoiceNumber : FieldNormalizationService pour canonicaliser le format
                v2 = FieldNormalizationService.Normalize(textRaw, fieldType);
            }
            else
            {
                // Text : opère directement sur le texte brut OCR
                v2 = textRaw;
            }

            // The V2 time covers both the OCR call and the normalization.
            sw2.Stop();
            result.RecognizedV2  = v2;
            result.ProcessingMsV2= sw2.ElapsedMilliseconds;
            // Distance and match are both computed from the normalized value, so both reflect the
            // same string.
            result.DistanceV2    = ComputeDistance(entry.Expected, v2, entry.FieldType);
            result.MatchV2       = IsMatch(entry.Expected, v2, entry.FieldType);
        }
        catch (Exception ex)
        {
            sw2.Stop();
            // A V2 failure sets Error, which excludes the entry from the V1 figures as well, even
            // if V1 later succeeds.
            result.Error          = ex.Message;
            result.ProcessingMsV2 = sw2.ElapsedMilliseconds;
        }

        // ── V1 (optionnel) ───────────────────────────────────────────────────
        if (_config.CompareWithV1)
        {
            // V1 is timed separately, so ProcessingMsV1 does not include the V2 work above.
            var sw1 = Stopwatch.StartNew();
            try
            {
                var v1Raw = await _ocr.ExtractRegionTextLegacyAsync(
                    pdfPath, entry.Page, entry.X, entry.Y, entry.W, entry.H);

                // Normalisation identique à V2 pour une comparaison équitable
                var v1 = fieldType != FieldType.FreeText
                    ? FieldNormalizationService.Normalize(v1Raw, fieldType)
                    : v1Raw;

                sw1.Stop();
                result.RecognizedV1  = v1;
                result.ProcessingMsV1= sw1.ElapsedMilliseconds;
                result.DistanceV1    = ComputeDistance(entry.Expected, v1, entry.FieldType);
                result.MatchV1       = IsMatch(entry.Expected, v1, entry.FieldType);
            }
            catch (Exception ex)
            {
                // A failed V1 read counts as a V1 miss, so it is not left out of the V1 figures.
                sw1.Stop();
                result.ProcessingMsV1 = sw1.ElapsedMilliseconds;
                // Error is not set here, so the entry stays in the successful set and lowers
                // AccuracyV1 as a miss.
                result.MatchV1 = false;
                _logger.LogWarning("V1 {File} p{Page} — échec : {Msg}", entry.FileName, entry.Page, ex.Message);
            }
        }

        // An empty MatchV1 shows "-", meaning V1 was not run for this entry.
        _logger.LogDebug("{File} p{Page} [{Field}] V2={V2Match} V1={V1Match} | attendu={Exp} | V2={V2} | V1={V1}",
            entry.FileName, entry.Page, entry.FieldType,
            result.MatchV2 ? "✓" : "✗",
            result.MatchV1.HasValue ? (result.MatchV1.Value ? "✓" : "✗") : "-",
            entry.Expected, result.RecognizedV2, result.RecognizedV1 ?? "-");

        return result;
    }

    // ── Construction du rapport ───────────────────────────────────────────────

    private BenchmarkReport BuildReport(List<BenchmarkEntryResult> results)
    {
        // Only missing files and V2 exceptions set Error, so this set holds every entry whose V2
        // read completed.
        var successful = results.Where(r => r.Error == null).ToList();
        var total      = results.Count;

        var report = new BenchmarkReport
        {
            TotalEntries  = total,
            TotalErrors   = results.Count(r => r.Error != null),
            Entries       = results
        };

        // V2
        if (successful.Count > 0)
        {
            // For example, 45 matches out of 50 successful entries give an AccuracyV2 of 0.9.
            report.AccuracyV2        = (double)successful.Count(r => r.MatchV2) / successful.Count;
            report.MeanMsV2          = successful.Average(r => r.ProcessingMsV2);
            report.AccuracyByFieldV2 = successful
                .GroupBy(r => r.FieldType)
                .ToDictionary(g => g.Key, g => (double)g.Count(r => r.MatchV2) / g.Count());
        }

        // V1
        var withV1 = successful.Where(r => r.MatchV1.HasValue).ToList();
        // Every successful entry has MatchV1 set when CompareWithV1 is on, so this set is empty
        // only when V1 is off or nothing succeeded.
        if (withV1.Count > 0)
        {
            // The null-forgiving operator is sound here because withV1 keeps only entries whose
            // MatchV1 has a value.
            report.AccuracyV1    = (double)withV1.Count(r => r.MatchV1!.Value) / withV1.Count;
            report.MeanMsV1      = withV1.Average(r => r.ProcessingMsV1);
            report.AccuracyByFieldV1 = withV1
                .GroupBy(r => r.FieldType)
                .ToDictionary(g => g.Key, g => (double)g.Count(r => r.MatchV1!.Value) / g.Count());

            // Gain V2 vs V1 (relatif)
            if (report.AccuracyV1.Value > 0)
            {
                // The gain is relative, not in points: V2 0.9 against V1 0.6 gives (0.9 − 0.6) /
                // 0.6 × 100 = 50.
                report.ImprovementPct = (report.AccuracyV2 - report.AccuracyV1.Value)
                                       / report.AccuracyV1.Value * 100;
            }
            else
            {
                // V1 = 0% : gain relatif non calculable, 100% dès que V2 > 0
                report.ImprovementPct = report.AccuracyV2 > 0 ? 100.0 : 0.0;
            }

            // Par champ
            if (report.AccuracyByFieldV1 != null)
            {
                // Only field types present in both per-field maps get a gain entry.
                report.ImprovementByField = new Dictionary<string, double>();
                // AccuracyByFieldV2 is set here because withV1 is non-empty only when the
                // successful set is non-empty.
                foreach (var (field, v2Acc) in report.AccuracyByFieldV2)
                {
                    if (report.AccuracyByFieldV1.TryGetValue(field, out var v1Acc))
                    {
                        // Si V1=0% pour ce champ, gain = 100% dès que V2 > 0 (pas de division par zéro)
                        var gain = v1Acc > 0
                            ? (v2Acc - v1Acc) / v1Acc * 100
                            : v2Acc > 0 ? 100.0 : 0.0;
                        report.ImprovementByField[field] = gain;
                    }
                }
            }
        }

        // Patterns d'erreurs V2
        report.TopErrors = successful
            .Where(r => !r.MatchV2 && !string.IsNullOrWhiteSpace(r.RecognizedV2))
            .GroupBy(r => (r.FieldType, r.Expected, r.RecognizedV2))
            .Select(g => new ErrorPattern
            {
                FieldType = g.Key.FieldType,
                Expected  = g.Key.Expected,
                Recognized= g.Key.RecognizedV2!,
                Count     = g.Count()
            })
            .OrderByDescending(e => e.Count)
            .Take(10)
            .ToList();

        return report;
    }

    // ── Comparaison sémantique ────────────────────────────────────────────────

    /// <summary>Évalue si deux valeurs sont équivalentes.</summary>
    private bool IsMatch(string expected, string recognized, string fieldType)
    {
        // An empty or whitespace read never matches, whatever is expected.
        if (string.IsNullOrWhiteSpace(recognized)) return false;

        if (fieldType == "Amount")
        {
            // Amounts match numerically: with a tolerance of 0.01, "1234.56" against "1234.565"
            // matches, and an unparsable side never matches.
            return double.TryParse(expected,   System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out var exp)
                && double.TryParse(recognized, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out var rec)
                && Math.Abs(exp - rec) <= _config.AmountTolerance;
        }

        // Texte : similarité Levenshtein normalisée
        var sim = LevenshteinSimilarity(expected.Trim().ToUpperInvariant(),
                                         recognized.Trim().ToUpperInvariant());
        // Dates and invoice numbers go through this case-insensitive text comparison as well; with
        // a threshold of 0.8, "ABCDE" against "ABCDX" scores 0.8 and matches.
        return sim >= _config.TextSimilarityThreshold;
    }

    /// <summary>Calcule la distance numérique (montants) ou Levenshtein (textes).</summary>
    private double ComputeDistance(string expected, string recognized, string fieldType)
    {
        // An empty read returns 1.0 even for amounts, on the same scale as a text distance.
        if (string.IsNullOrWhiteSpace(recognized)) return 1.0;

        if (fieldType == "Amount")
        {
            if (double.TryParse(expected,   System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var exp)
             && double.TryParse(recognized, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var rec))
                return Math.Abs(exp - rec);
            // The maximum double marks an amount that could not be compared because one side
            // failed to parse.
            return double.MaxValue;
        }

        // Text distance lies in [0, 1]: 0 for identical strings after trimming and upper-casing.
        return 1.0 - LevenshteinSimilarity(expected.Trim().ToUpperInvariant(),
                                            recognized.Trim().ToUpperInvariant());
    }

    /// <summary>
    /// Similarité de Levenshtein normalisée dans [0, 1].
    /// 1.0 = identique, 0.0 = totalement différent.
    /// </summary>
    private static double LevenshteinSimilarity(string a, string b)
    {
        // Two empty strings are equal, so they score 1.0 before the emptiness check.
        if (a == b) return 1.0;
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return 0.0;

        int maxLen = Math.Max(a.Length, b.Length);
        // Dividing by the longer length keeps the result in [0, 1]: "ABC" against "ABD" has
        // distance 1, so 1 − 1/3 ≈ 0.667.
        return 1.0 - (double)LevenshteinDistance(a, b) / maxLen;
    }

    private static int LevenshteinDistance(string a, string b)
    {
        int m = a.Length, n = b.Length;
        // Full (m+1)×(n+1) table, so memory grows with the product of the two lengths.
        var dp = new int[m + 1, n + 1];

        // First column and first row hold the cost of deleting or inserting every character of a
        // prefix.
        for (int i = 0; i <= m; i++) dp[i, 0] = i;
        for (int j = 0; j <= n; j++) dp[0, j] = j;

        for (int i = 1; i <= m; i++)
            for (int j = 1; j <= n; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // Each cell takes the cheapest of a deletion, an insertion, or a substitution that
                // is free when the characters are equal.
                dp[i, j] = Math.Min(Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1), dp[i - 1, j - 1] + cost);
            }

        return dp[m, n];
    }

    /// <summary>
    /// The runner owns the OCR processor it built, so disposing the runner releases it.
    /// </summary>
    public void Dispose() => _ocr.Dispose();
}
