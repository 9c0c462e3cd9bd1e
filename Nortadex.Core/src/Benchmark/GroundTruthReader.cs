/*
 * Parses the ground-truth CSV into GroundTruthEntry records and can write a starter file in the
 * same format. Read trims each line, skips blank lines and lines starting with '#', and drops a
 * header only when it is the first remaining line. Fields are split with SplitCsv. Rows with fewer
 * than eight fields or an unparsable coordinate are skipped without error.
 */
using System.Globalization;

namespace Nortadex.Core.Benchmark;

/// <summary>
/// Lecteur du fichier CSV de vérité terrain.
/// Ligne d'en-tête optionnelle (détectée automatiquement).
/// </summary>
public static class GroundTruthReader
{
    /// <summary>Lit et parse le fichier ground_truth.csv.</summary>
    public static List<GroundTruthEntry> Read(string csvPath)
    {
        // A missing file fails loudly here, while bad rows below are only skipped.
        if (!File.Exists(csvPath))
            throw new FileNotFoundException($"Fichier ground truth introuvable : {csvPath}");

        var entries = new List<GroundTruthEntry>();
        bool headerDetected = false;

        foreach (var rawLine in File.ReadAllLines(csvPath))
        {
            var line = rawLine.Trim();
            // Comment lines are skipped before header detection, so a leading comment block does
            // not use up the header check.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#')) continue;

            if (!headerDetected)
            {
                headerDetected = true;
                // Only the first data line is tested, so a later line starting with "filename" is
                // read as data.
                if (line.StartsWith("filename", StringComparison.OrdinalIgnoreCase)) continue;
            }

            var parts = SplitCsv(line);
            // Short rows are dropped without any message, so a malformed file can yield fewer
            // entries than it has lines.
            if (parts.Length < 8) continue;

            // An unparsable page number becomes page 1 instead of dropping the row.
            if (!int.TryParse(parts[1].Trim(), out int page)) page = 1;

            // Coordinates use the invariant culture, so "0.5" parses; a decimal comma would
            // already have been split as a field separator.
            if (!TryParseDouble(parts[4], out double x)) continue;
            if (!TryParseDouble(parts[5], out double y)) continue;
            if (!TryParseDouble(parts[6], out double w)) continue;
            if (!TryParseDouble(parts[7], out double h)) continue;

            entries.Add(new GroundTruthEntry
            {
                FileName   = parts[0].Trim().Trim('"'),
                Page       = page,
                FieldType  = parts[2].Trim(),
                Expected   = parts[3].Trim().Trim('"'),
                X          = x,
                Y          = y,
                W          = w,
                H          = h
            });
        }

        return entries;
    }

    /// <summary>Crée un fichier CSV vide avec en-tête et exemples commentés.</summary>
    public static void WriteTemplate(string outputPath)
    {
        // Every example row starts with '#', so reading the template back yields no entries until
        // real rows are added.
        var lines = new[]
        {
            "# Nortadex — Ground Truth Benchmark",
            "# Format : filename,page,field_type,expected_value,x,y,w,h",
            "# field_type : Amount | Date | InvoiceNumber | Text",
            "# coords : relatives 0-1, origine haut-gauche",
            "# expected Amount : format décimal invariant ex: 1234.56",
            "# expected Date   : format DD/MM/YYYY",
            "#",
            "filename,page,field_type,expected_value,x,y,w,h",
            "# facture_001.pdf,1,Amount,1234.56,0.500,0.650,0.200,0.040",
            "# facture_001.pdf,1,Date,25/03/2024,0.100,0.100,0.200,0.030",
            "# facture_001.pdf,1,InvoiceNumber,FA-2024-001,0.500,0.100,0.300,0.030",
            "",
        };
        // The trailing empty element makes the file end with a newline.
        File.WriteAllText(outputPath, string.Join(Environment.NewLine, lines));
    }

    private static string[] SplitCsv(string line)
    {
        var parts  = new List<string>();
        bool inQ   = false;
        int start  = 0;

        for (int i = 0; i < line.Length; i++)
        {
            // Quote characters switch quoting on and off; commas inside quotes stay in the field,
            // the enclosing quotes are trimmed off, and doubled quotes do not give a literal quote.
            if (line[i] == '"') { inQ = !inQ; continue; }
            // Commas split fields only outside quotes.
            if (line[i] == ',' && !inQ)
            {
                // The field is trimmed of spaces and then of any surrounding quotes.
                parts.Add(line[start..i].Trim().Trim('"'));
                start = i + 1;
            }
        }
        // The text after the last comma becomes the final field, so a trailing comma yields an
        // empty last field.
        parts.Add(line[start..].Trim().Trim('"'));
        return parts.ToArray();
    }

    private static bool TryParseDouble(string s, out double value)
        => double.TryParse(s.Trim(),
               NumberStyles.Float,
               CultureInfo.InvariantCulture,
               out value);
}
