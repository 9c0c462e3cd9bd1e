using System.Text.RegularExpressions;
using Nortadex.Core.Models;
using Nortadex.Core.PDF;

namespace Nortadex.Core.Extraction;

/// <summary>
/// Finds the fields of a page in its words at import: amounts, dates, invoice numbers and IBANs,
/// each with its raw and normalised value, its box (the union of its words), a little context and
/// a confidence.
/// </summary>
public static class FieldExtractor
{
    private const int ContextChars = 40;

    private static readonly (FieldType Type, Regex Pattern, double Confidence)[] Patterns =
    [
        (FieldType.Iban, new Regex(@"\b[A-Z]{2}\d{2}(?: ?[A-Z0-9]{4}){2,7}(?: ?[A-Z0-9]{1,3})?\b", RegexOptions.Compiled), 0.95),
        (FieldType.Date, new Regex(@"\b(?:\d{1,2}[/.-]\d{1,2}[/.-](?:\d{4}|\d{2})|\d{4}-\d{2}-\d{2})\b", RegexOptions.Compiled), 0.9),
        // A French or English amount with its decimals: 1 234,56 / 1.234,56 / 1,234.56 / -12,50 / (168,52)
        (FieldType.Amount, new Regex(@"(?<![\d.,])\(?-?\d{1,3}(?:(?:[ \u00A0\u202F.,])\d{3})*[.,]\d{2}\)?(?![\d])(?: ?(?:€|EUR))?", RegexOptions.Compiled), 0.85),
        // A code after "facture", "invoice" or "n°", holding at least one digit: FA-2024-001, INV/12345
        (FieldType.InvoiceNumber, new Regex(@"(?i:\b(?:facture|invoice|n°|no\.?|num[ée]ro)\s*(?:n°|no\.?|:)?\s*)(?<value>(?=[A-Z0-9/-]*\d)[A-Z0-9][A-Z0-9/-]{2,})", RegexOptions.Compiled), 0.8),
    ];

    public static List<ExtractedField> Extract(string documentId, int pageNumber, IReadOnlyList<WordPosition> words)
    {
        // The page text is the words joined by single spaces; each word keeps its span in it so a
        // match can be mapped back to the words, and so to a box.
        var spans = new List<(int Start, int End, WordPosition Word)>();
        var text = new System.Text.StringBuilder();
        foreach (var word in words.Where(w => !string.IsNullOrWhiteSpace(w.Text)))
        {
            if (text.Length > 0) text.Append(' ');
            spans.Add((text.Length, text.Length + word.Text.Length, word));
            text.Append(word.Text);
        }
        var pageText = text.ToString();

        var fields = new List<ExtractedField>();
        var taken = new List<(int Start, int End)>();
        foreach (var (type, pattern, confidence) in Patterns)
        {
            foreach (Match match in pattern.Matches(pageText))
            {
                var group = match.Groups["value"].Success ? match.Groups["value"] : match.Groups[0];
                int start = group.Index, end = group.Index + group.Length;
                // An earlier, more specific kind keeps its characters: digits of an IBAN or a date
                // are not read again as an amount.
                if (taken.Any(t => start < t.End && end > t.Start)) continue;
                taken.Add((start, end));

                var covered = spans.Where(s => s.Start < end && s.End > start).Select(s => s.Word.BoundingBox).ToList();
                if (covered.Count == 0) continue;
                double left = covered.Min(b => b.X), top = covered.Min(b => b.Y);
                fields.Add(new ExtractedField
                {
                    // The same page read again gives the same ids, so a re-import replaces its fields.
                    Id = $"{documentId}:{pageNumber}:{type}:{start}",
                    DocumentId = documentId,
                    PageNumber = pageNumber,
                    Type = type,
                    RawValue = group.Value,
                    NormalizedValue = FieldNormalizationService.Normalize(group.Value, type),
                    BoundingBox = new BoundingBox
                    {
                        X = left,
                        Y = top,
                        Width = covered.Max(b => b.X + b.Width) - left,
                        Height = covered.Max(b => b.Y + b.Height) - top,
                    },
                    Context = Context(pageText, start, end),
                    OcrConfidence = confidence,
                });
            }
        }
        return fields;
    }

    private static string Context(string text, int start, int end)
    {
        int from = Math.Max(0, start - ContextChars), to = Math.Min(text.Length, end + ContextChars);
        return text[from..to].Trim();
    }
}
