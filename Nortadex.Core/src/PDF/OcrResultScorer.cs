namespace Nortadex.Core.PDF;

/// <summary>One engine's reading of one image variant.</summary>
public class OcrResult
{
    public string Engine { get; init; } = string.Empty;
    public string VariantName { get; init; } = string.Empty;
    public string RawText { get; init; } = string.Empty;
}

/// <summary>A reading with its plausibility score (0..100) and the parts that made it.</summary>
public sealed class ScoredOcrResult : OcrResult
{
    public float Score { get; init; }

    /// <summary>Score / 100.</summary>
    public float Confidence { get; init; }

    public Dictionary<string, float> ScoreBreakdown { get; init; } = new();
}

/// <summary>
/// Scores OCR readings from their text alone: how many characters are plausible, how many tokens
/// read as words or numbers, digits where the zone profile wants them, and garbage.
/// </summary>
public static class OcrResultScorer
{
    private const string PlausiblePunctuation = ".,;:-/()'\"€$£%&+*#@!?°=_[]\\";

    public static ScoredOcrResult Score(OcrResult result, ZoneOcrProfile? profile = null)
    {
        var text = result.RawText?.Trim() ?? string.Empty;
        var breakdown = new Dictionary<string, float>();
        float score = 0;

        var visible = text.Where(c => !char.IsWhiteSpace(c)).ToList();
        if (visible.Count > 0)
        {
            // Plausible characters: letters, digits and the punctuation of invoices and statements.
            float charShare = (float)visible.Count(c => char.IsLetterOrDigit(c) || PlausiblePunctuation.Contains(c)) / visible.Count;
            breakdown["chars"] = 40 * charShare;

            var tokens = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            float wordShare = (float)tokens.Count(IsPlausibleToken) / tokens.Length;
            breakdown["words"] = 40 * wordShare;

            // Short readings are less trustworthy: full marks from 12 visible characters.
            breakdown["length"] = 10 * Math.Min(1f, visible.Count / 12f);

            // Garbage: tokens made only of symbols and long runs of one repeated character.
            int symbolTokens = tokens.Count(t => !t.Any(char.IsLetterOrDigit));
            int repeatedRuns = CountRepeatedRuns(text);
            breakdown["garbage"] = -Math.Min(30f, 30f * symbolTokens / tokens.Length + 10f * repeatedRuns);

            bool wantsDigits = profile is ZoneOcrProfile.Number or ZoneOcrProfile.Date
                or ZoneOcrProfile.InvoiceNumber or ZoneOcrProfile.Calcul;
            if (wantsDigits)
                breakdown["digits"] = visible.Any(char.IsDigit) ? 10 : -20;
            else
                breakdown["digits"] = 10 * Math.Min(1f, visible.Count(char.IsLetterOrDigit) / (float)visible.Count);

            score = Math.Clamp(breakdown.Values.Sum(), 0, 100);
        }

        return new ScoredOcrResult
        {
            Engine = result.Engine,
            VariantName = result.VariantName,
            RawText = result.RawText ?? string.Empty,
            Score = score,
            Confidence = score / 100f,
            ScoreBreakdown = breakdown,
        };
    }

    /// <summary>The best-scored reading that holds any text; null when there is none.</summary>
    public static ScoredOcrResult? SelectBest(IEnumerable<ScoredOcrResult> candidates)
        => candidates
            .Where(c => !string.IsNullOrWhiteSpace(c.RawText))
            .OrderByDescending(c => c.Score)
            .FirstOrDefault();

    /// <summary>
    /// True when a score is high enough to stop trying other variants: strict for digit zones,
    /// where one wrong character changes the value, lower for free text.
    /// </summary>
    public static bool IsHighConfidenceForProfile(float score, ZoneOcrProfile? profile) => score >= profile switch
    {
        ZoneOcrProfile.Number or ZoneOcrProfile.Date or ZoneOcrProfile.Calcul => 92f,
        ZoneOcrProfile.InvoiceNumber or ZoneOcrProfile.TableCell => 90f,
        _ => 85f,
    };

    /// <summary>A word with a vowel, a number, or a code mixing letters and digits.</summary>
    private static bool IsPlausibleToken(string token)
    {
        var core = token.Trim(PlausiblePunctuation.ToCharArray());
        if (core.Length == 0) return false;
        if (!core.All(c => char.IsLetterOrDigit(c) || PlausiblePunctuation.Contains(c))) return false;
        if (core.Any(char.IsDigit)) return true;
        if (core.Length == 1) return "aày".Contains(char.ToLowerInvariant(core[0])) || char.IsUpper(core[0]);
        return core.Any(c => "aeiouyàâäéèêëîïôöùûüAEIOUYÀÂÉÈÊËÎÏÔÙÛ".Contains(c));
    }

    /// <summary>Runs of four or more of the same non-alphanumeric character ("||||", "~~~~").</summary>
    private static int CountRepeatedRuns(string text)
    {
        int runs = 0, length = 1;
        for (int i = 1; i <= text.Length; i++)
        {
            if (i < text.Length && text[i] == text[i - 1]) { length++; continue; }
            if (length >= 4 && !char.IsLetterOrDigit(text[i - 1]) && !char.IsWhiteSpace(text[i - 1])) runs++;
            length = 1;
        }
        return runs;
    }
}
