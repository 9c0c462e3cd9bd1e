/*
 * Checks the text rules, working from normalized word boxes and plain text. ZoneTextComposer
 * builds zone text, AmountLineFilter keeps amount lines, and TableExtractor builds grids from text
 * or from word boxes. FieldNormalizationService gives canonical values, and FieldExtractor finds
 * typed fields with their boxes. Coordinates are fractions of the page.
 */
using Nortadex.Core.Extraction;
using Nortadex.Core.Models;
using Nortadex.Core.PDF;

namespace Nortadex.Core.Tests;

public class TextRulesTests
{
    /// <summary>
    /// Default word box is 0.06 wide and 0.02 tall.
    /// </summary>
    private static WordPosition W(string text, double x, double y, double w = 0.06, double h = 0.02) =>
        new() { Text = text, BoundingBox = new BoundingBox { X = x, Y = y, Width = w, Height = h } };

    [Fact]
    public void ZoneTextComposer_keeps_words_mostly_inside_the_zone_in_reading_order()
    {
        var words = new[]
        {
            W("Total", 0.10, 0.301), W("TTC", 0.17, 0.300), W("1234,56", 0.45, 0.302),
            W("Net", 0.10, 0.20),                     // line above
            W("outside", 0.80, 0.30),                 // right of the zone
            W("half", 0.50, 0.335, h: 0.02),          // 25% inside vertically
        };

        // The zone spans x 0.05–0.65 and y 0.19–0.34. "outside" starts at 0.80. "half" spans y
        // 0.335–0.355, so only 0.005 of its 0.02 (25%) is inside and it is dropped. Words at y
        // 0.300–0.302 form one line, ordered by x. The wide gap after "TTC" (ending at 0.23, next
        // word at 0.45) comes out as three spaces.
        var text = ZoneTextComposer.Compose(words, 0.05, 0.19, 0.6, 0.15);

        Assert.Equal("Net\nTotal TTC   1234,56", text);
        Assert.Equal(string.Empty, ZoneTextComposer.Compose([], 0, 0, 1, 1));
    }

    [Theory]
    [InlineData("Total", ZoneOcrProfile.Number, false)]
    [InlineData("No 1", ZoneOcrProfile.InvoiceNumber, true)]
    [InlineData("Total", ZoneOcrProfile.Text, true)]
    [InlineData("  ", ZoneOcrProfile.Text, false)]
    public void ZoneTextComposer_IsUsable_wants_a_digit_for_number_profiles(string text, ZoneOcrProfile profile, bool usable)
        => Assert.Equal(usable, ZoneTextComposer.IsUsable(text, profile));

    [Fact]
    public void AmountLineFilter_keeps_amount_lines_with_their_sign()
    {
        // Eight lines in, four kept. Only the amount text is kept, "(168,52)" becomes "-168,52",
        // and the ratio is 4/8.
        var text = "Montant 1 234,56\nTotal TTC 12,50\n(168,52)\n-45,00\nLe client paie\n1234,56\nRef 12\nRemise -12,50";

        Assert.Equal("1 234,56\n-168,52\n-45,00\n-12,50", AmountLineFilter.KeepAmountLines(text));
        Assert.Equal(4, AmountLineFilter.CountAmountLines(text));
        Assert.Equal(4.0 / 8, AmountLineFilter.AmountLineRatio(text), 6);
        Assert.Equal(0, AmountLineFilter.CountAmountLines("pas de montant"));
    }

    [Fact]
    public void TableExtractor_text_path_splits_columns_at_shared_spaces()
    {
        // Columns break where every line has spaces. Amounts are normalized ("1.234,50" becomes
        // "1234.50"), while the date "25.03.2024" is left as it is.
        var text = "Compte     Libelle        Montant\n" +
                   "401000     Fournisseur    1.234,50\n" +
                   "512000     Banque         -12,00\n" +
                   "411000     25.03.2024     450.00";

        var info = TableExtractor.BuildFromText(text);

        Assert.Equal(4, info.Grid.Length);
        Assert.Equal(["Compte", "Libelle", "Montant"], info.Grid[0]);
        Assert.Equal(["401000", "Fournisseur", "1234.50"], info.Grid[1]);
        Assert.Equal("-12.00", info.Grid[2][2]);
        Assert.Equal(["411000", "25.03.2024", "450.00"], info.Grid[3]);
        Assert.Equal(3, info.ColBoundaries.Length);
        Assert.Equal(0, info.ColBoundaries[0]);
    }

    [Fact]
    public void TableExtractor_text_path_uses_custom_columns()
    {
        // Boundaries are fractions of the line width. For "AB CD", 5 characters, 0.6 splits at
        // character 3, giving "AB" and "CD".
        var info = TableExtractor.BuildFromText("AB CD\nEF GH", [0.0, 0.6]);

        Assert.Equal(["AB", "CD"], info.Grid[0]);
        Assert.Equal([0.0, 0.6], info.ColBoundaries);
    }

    /// <summary>One table row: each cell's words 0.04 wide with 0.005 between them.</summary>
    private static IEnumerable<WordBox> Row(double y, params (double X, string Text)[] cells) =>
        cells.SelectMany(cell => cell.Text.Split(' ').Select((word, i) =>
            new WordBox { Text = word, X = cell.X + i * 0.045, Y = y, W = 0.04, H = 0.03 }));

    [Fact]
    public void TableExtractor_word_path_detects_columns_from_wide_gaps()
    {
        // Words within a cell are 0.045 apart, while columns are far apart. "Date de valeur" ends
        // at 0.02 + 2×0.045 + 0.04 = 0.15, and the longest middle cell ends at 0.40 + 5×0.045 +
        // 0.04 = 0.665, both well before the next column.
        var words = Row(0.05, (0.02, "Date de valeur"), (0.40, "Libelle de ecriture"), (0.80, "Montant TTC en euros"))
            .Concat(Row(0.15, (0.02, "Lundi 1er fevrier"), (0.40, "Loyer des bureaux du siege"), (0.80, "450,00")))
            .Concat(Row(0.25, (0.02, "Mercredi 3 fevrier"), (0.40, "Vente de marchandises diverses au client"), (0.80, "1.200,00")))
            .ToList();

        var info = TableExtractor.BuildGridWithInfo(words);

        // The first boundary is 0.0, not the 0.02 where the first words start.
        Assert.Equal(new[] { 0.0, 0.40, 0.80 }, info.ColBoundaries.Select(b => Math.Round(b, 2)));
        Assert.Equal(["Lundi 1er fevrier", "Loyer des bureaux du siege", "450.00"], info.Grid[1]);
        Assert.Equal("1200.00", info.Grid[2][2]);
        // No words give an empty grid.
        Assert.Empty(TableExtractor.BuildGrid([]));
    }

    [Fact]
    public void TableExtractor_word_path_with_custom_columns_moves_a_lone_minus_onto_its_amount()
    {
        var words = Row(0.1, (0.02, "Loyer"), (0.72, "-"), (0.80, "450,00")).ToList();

        // The custom boundaries come back sorted. The lone "-" at 0.72 falls in the 0.7–0.78
        // column and is moved onto the amount in the next column, leaving its own cell empty.
        var info = TableExtractor.BuildGridWithInfo(words, [0.7, 0.0, 0.78]);

        Assert.Equal([0.0, 0.7, 0.78], info.ColBoundaries);
        Assert.Equal(["Loyer", "", "-450.00"], Assert.Single(info.Grid));
    }

    /// <summary>
    /// "12.345" is read as a thousands separator, giving 12345. "31/02/2024" is kept even though
    /// that date does not exist. Unparseable "n/a" is only trimmed. For Iban rows the test strips
    /// spaces from the expected text, so the check is against "FR76300060000112".
    /// </summary>
    [Theory]
    [InlineData("1 234,56 €", FieldType.Amount, "1234.56")]
    [InlineData("1.234,56", FieldType.Amount, "1234.56")]
    [InlineData("Total : 1,234.56", FieldType.Amount, "1234.56")]
    [InlineData("-168,52", FieldType.Amount, "-168.52")]
    [InlineData("(1 000,00)", FieldType.Amount, "-1000.00")]
    [InlineData("12.345", FieldType.Amount, "12345")]
    [InlineData("12/04/2024 450,00", FieldType.Amount, "450.00")]
    [InlineData("25.03.2024", FieldType.Date, "25/03/2024")]
    [InlineData("le 5-3-24", FieldType.Date, "05/03/2024")]
    [InlineData("2024-03-25", FieldType.Date, "25/03/2024")]
    [InlineData("31/02/2024", FieldType.Date, "31/02/2024")]
    [InlineData(" fa 2024 001 ", FieldType.InvoiceNumber, "FA2024001")]
    [InlineData("fr76 3000 6000 0112", FieldType.Iban, "FR7630006000 0112")]
    [InlineData("  libre  ", FieldType.FreeText, "libre")]
    [InlineData("  n/a  ", FieldType.Amount, "n/a")]
    public void FieldNormalizationService_gives_canonical_text(string raw, FieldType type, string expected)
        => Assert.Equal(expected.Replace(" ", type == FieldType.Iban ? "" : " "), FieldNormalizationService.Normalize(raw, type));
}

/// <summary>
/// Checks that FieldExtractor finds each kind of field on one line of words and builds each field's
/// box from the boxes of its words.
/// </summary>
public class FieldExtractorTests
{
    [Fact]
    public void Finds_each_kind_once_with_its_box_from_its_words()
    {
        // Word i sits at x = i × 0.05. "(1" is word 14, and the amount spans words 14–16, so X =
        // 0.70 and Width = 2 × 0.05 + 0.04 = 0.14.
        var line = "Facture n° FA-2024-017 du 05.03.24 IBAN FR76 3000 6000 0112 3456 7890 189 Total (1 234,56) EUR";
        var words = line.Split(' ').Select((t, i) => new WordPosition
        {
            Text = t,
            BoundingBox = new BoundingBox { X = i * 0.05, Y = 0.5, Width = 0.04, Height = 0.02 },
        }).ToList();

        var fields = FieldExtractor.Extract("d", 2, words);

        // Each type is found once, in this order. "05.03.24" becomes "05/03/2024", and the IBAN
        // groups are joined into one value.
        Assert.Equal(
            ["Iban:FR7630006000011234567890189", "Date:05/03/2024", "Amount:-1234.56", "InvoiceNumber:FA-2024-017"],
            fields.Select(f => $"{f.Type}:{f.NormalizedValue}"));
        var amount = fields.Single(f => f.Type == FieldType.Amount);
        Assert.Equal("(1 234,56) EUR", amount.RawValue);
        Assert.Equal(14 * 0.05, amount.BoundingBox.X, 6);
        Assert.Equal(2 * 0.05 + 0.04, amount.BoundingBox.Width, 6);
        Assert.Contains("Total", amount.Context);
        // Every field carries the page number passed to Extract.
        Assert.All(fields, f => Assert.Equal(2, f.PageNumber));
    }
}
