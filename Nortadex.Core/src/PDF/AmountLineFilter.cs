using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Nortadex.Core.PDF;

/// <summary>
/// Garde uniquement les lignes qui ont la forme d'une ligne de montant
/// (un montant francais terminal : 12 345,67 / -168,52 / 1 234 567,89).
///
/// Chaque ligne retenue donne une valeur par ligne.
/// </summary>
public static class AmountLineFilter
{
    private static readonly Regex DigitToken = new(@"^\d{1,3}$", RegexOptions.Compiled);
    private static readonly Regex LastToken = new(@"^\d{1,3}(?:[.,]\d{1,2})?$", RegexOptions.Compiled);
    private static readonly Regex AlphaToken = new(@"^\p{L}+$", RegexOptions.Compiled);

    /// <summary>Toutes les lignes qui SONT des lignes a montant (une valeur par ligne).</summary>
    public static string KeepAmountLines(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        var sb = new StringBuilder();
        foreach (var rawLine in text.Split('\n'))
        {
            var line = Clean(rawLine);
            if (line == null) continue;

            // The kept lines are joined with '\n' and carry no trailing separator.
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(line);
        }
        return sb.ToString();
    }

    /// <summary>Nombre de lignes retenues.</summary>
    public static int CountAmountLines(string text)
    {
        var kept = KeepAmountLines(text);
        // An empty result counts as zero lines. Splitting it would give one.
        return string.IsNullOrEmpty(kept) ? 0 : kept.Split('\n').Length;
    }

    /// <summary>Part des lignes NON vides qui se lisent comme des lignes a montant (0..1).</summary>
    public static double AmountLineRatio(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;

        var nonEmpty = text.Split('\n').Count(l => !string.IsNullOrWhiteSpace(l));
        // Both the numerator and the denominator count lines split on '\n' only. Example: 3 amount
        // lines out of 4 non-empty lines gives 0.75.
        return nonEmpty == 0 ? 0 : (double)CountAmountLines(text) / nonEmpty;
    }

    /// <summary>
    /// Retourne la ligne resolue (les mots porteurs du montant, une valeur par ligne)
    /// ou null si la ligne n'en est pas une.
    /// </summary>
    private static string? Clean(string rawLine)
    {
        // A null separator array splits on any whitespace. RemoveEmptyEntries keeps runs of spaces
        // from producing empty tokens.
        var tokens = rawLine.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);

        if (tokens.Length == 0) return null;

        // Une ligne a montant contient au plus un mot uniquement alphabetique (le libelle) ;
        // deux mots purement alphabetiques trahissent de la prose.
        var alphaTokens = tokens.Count(t => AlphaToken.IsMatch(t));
        // Example: "Total TTC 12,50" has two purely alphabetic words and is dropped as prose.
        if (alphaTokens >= 2) return null;

        // Candidats : jetons debarrasses des parentheses, symboles monetaires et ponctuation,
        // qui finissent par un chiffre (ou un point) et contiennent au moins un chiffre.
        var candidates = tokens
            .Select(t => t.Trim('(', ')', '€', '£', '$', ';', ':'))
            .Where(t => t.Length > 0 && (char.IsDigit(t[^1]) || t.EndsWith(".")))
            .Where(t => t.Any(char.IsDigit))
            .ToList();

        if (candidates.Count == 0) return null;

        // Un candidat unique tres court a cote d'un libelle n'est pas un montant.
        // On demande au moins trois caracteres (signe a part).
        if (alphaTokens > 0 && candidates.Count == 1 && candidates[0].TrimStart('-').Length < 3)
            return null;

        // A leading "-" on the line or on the amount ("Remise -12,50"), or a parenthesised number
        // like "(168,52)", marks the value as negative, so that line returns "-168,52".
        var negative = rawLine.TrimStart().StartsWith("-") || candidates[0].StartsWith("-")
            || Regex.IsMatch(rawLine, @"\(\s*\d[\d\s.,]*\)");

        for (var i = 0; i < candidates.Count; i++)
        {
            var cand = candidates[i].TrimStart('-');

            // Groups are read left to right: the first may have 1 to 3 digits, and the last must
            // have exactly 3 digits unless it is alone. Decimals are allowed only on the last
            // group. "1 234,56" passes. "1234,56" fails because a single token has at most three
            // integer digits.
            var ok = i == candidates.Count - 1
                ? i == 0
                    ? LastToken.IsMatch(cand) || Regex.IsMatch(cand, @"^\d{1,3}(?:[.,]\d{1,2})?$")  // montant en un seul jeton
                    : Regex.IsMatch(cand, @"^\d{3}(?:[.,]\d{1,2})?$")                              // dernier groupe de milliers
                : DigitToken.IsMatch(cand);
            // Middle groups must have exactly three digits, so "1 23 456" is rejected.
            if (i > 0 && i < candidates.Count - 1 && cand.Length != 3)
                ok = false;
            if (!ok) return null;
        }

        // Les signes attaches aux nombres sont retires ; un montant negatif
        // (signe en tete ou parentheses) est rendu avec un "-" en tete.
        var kept = string.Join(" ", candidates.Select(d => d.TrimStart('-')));
        return negative ? "-" + kept : kept;
    }
}
