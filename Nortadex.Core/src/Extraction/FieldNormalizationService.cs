using System.Globalization;
using System.Text.RegularExpressions;
using Nortadex.Core.Models;

namespace Nortadex.Core.Extraction;

/// <summary>
/// Canonical text of a read value: Amount as an invariant decimal ("1 234,56 €" gives "1234.56"),
/// Date as DD/MM/YYYY, InvoiceNumber and Iban upper-cased without spaces, FreeText trimmed.
/// A value that cannot be read comes back trimmed.
/// </summary>
public static class FieldNormalizationService
{
    // An optional sign or opening parenthesis, then either thousands in groups of three (split by
    // a space, dot, comma or apostrophe) with optional decimals, or digits with dots or commas.
    private static readonly Regex AmountPattern = new(
        @"(?<open>\()?\s*(?<sign>[-−])?\s*(?<num>\d{1,3}(?:[ \u00A0\u202F'.,]\d{3})+(?:[.,]\d{1,2})?(?!\d)|\d+(?:[.,]\d+)*)\s*(?<close>\))?",
        RegexOptions.Compiled);

    private static readonly Regex IsoDate = new(@"\b(\d{4})[-/.](\d{1,2})[-/.](\d{1,2})\b", RegexOptions.Compiled);
    private static readonly Regex DayFirstDate = new(@"\b(\d{1,2})\s*[-/.]\s*(\d{1,2})\s*[-/.]\s*(\d{4}|\d{2})\b", RegexOptions.Compiled);

    public static string Normalize(string value, FieldType type)
    {
        var trimmed = (value ?? string.Empty).Trim();
        return type switch
        {
            FieldType.Amount => NormalizeAmount(trimmed) ?? trimmed,
            FieldType.Date => NormalizeDate(trimmed) ?? trimmed,
            FieldType.InvoiceNumber or FieldType.Iban => RemoveSpaces(trimmed).ToUpperInvariant(),
            _ => trimmed,
        };
    }

    private static string RemoveSpaces(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

    private static string? NormalizeAmount(string text)
    {
        // The longest run of digits is the amount; a leading minus or parentheses keep the sign.
        var match = AmountPattern.Matches(text)
            .OrderByDescending(m => m.Groups["num"].Value.Count(char.IsDigit))
            .FirstOrDefault();
        if (match is null) return null;

        var digits = new string(match.Groups["num"].Value
            .Where(c => !char.IsWhiteSpace(c) && c != '\'').ToArray());
        int lastComma = digits.LastIndexOf(','), lastDot = digits.LastIndexOf('.');
        int decimalAt = -1;
        if (lastComma >= 0 && lastDot >= 0)
            decimalAt = Math.Max(lastComma, lastDot);
        else if (lastComma >= 0 || lastDot >= 0)
        {
            // A single kind of separator is a decimal point when it is the only one and is not
            // followed by exactly three digits ("12,5", "1234.56"), else it groups thousands
            // ("1.234.567", "1,234").
            var sep = lastComma >= 0 ? ',' : '.';
            int at = Math.Max(lastComma, lastDot);
            bool single = digits.Count(c => c == sep) == 1;
            if (single && digits.Length - at - 1 != 3) decimalAt = at;
        }

        var integer = new string((decimalAt < 0 ? digits : digits[..decimalAt]).Where(char.IsDigit).ToArray());
        var fraction = decimalAt < 0 ? "" : new string(digits[(decimalAt + 1)..].Where(char.IsDigit).ToArray());
        if (integer.Length == 0) integer = "0";
        var canonical = fraction.Length > 0 ? integer + "." + fraction : integer;
        if (!decimal.TryParse(canonical, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount))
            return null;

        bool negative = match.Groups["sign"].Success
            || (match.Groups["open"].Success && match.Groups["close"].Success);
        if (negative) amount = -amount;
        return amount.ToString(CultureInfo.InvariantCulture);
    }

    private static string? NormalizeDate(string text)
    {
        int day, month, year;
        var iso = IsoDate.Match(text);
        if (iso.Success)
        {
            year = int.Parse(iso.Groups[1].Value);
            month = int.Parse(iso.Groups[2].Value);
            day = int.Parse(iso.Groups[3].Value);
        }
        else
        {
            var dmy = DayFirstDate.Match(text);
            if (!dmy.Success) return null;
            day = int.Parse(dmy.Groups[1].Value);
            month = int.Parse(dmy.Groups[2].Value);
            year = int.Parse(dmy.Groups[3].Value);
            if (dmy.Groups[3].Value.Length == 2) year += 2000;
        }

        if (month is < 1 or > 12 || year is < 1 or > 9999 || day < 1 || day > DateTime.DaysInMonth(year, month))
            return null;
        return $"{day:00}/{month:00}/{year:0000}";
    }
}
