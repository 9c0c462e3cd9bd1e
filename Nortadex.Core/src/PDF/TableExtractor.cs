using System.Globalization;
using System.Text.RegularExpressions;

namespace Nortadex.Core.PDF;

public static class TableExtractor
{
    // ── Raw-text path (PDF text layer) ──────────────────────────────────────

    /// <summary>
    /// Detects column boundaries directly from ALL lines of raw text,
    /// then splits every line at those char-position boundaries.
    /// Each line is treated independently so missing values stay in the
    /// correct column (empty) rather than shifting to an adjacent one.
    /// </summary>
    public static TableExtractionInfo BuildFromText(string rawText,
        IReadOnlyList<double>? customColBoundaries = null)
    {
        if (string.IsNullOrWhiteSpace(rawText)) return new TableExtractionInfo();

        var lines = rawText
            .Replace("\r\n", "\n").Replace("\r", "\n")
            .Split('\n')
            .Select(l => l.TrimEnd())
            .Where(l => l.Trim().Length > 0)
            .ToList();

        if (lines.Count == 0) return new TableExtractionInfo();

        int maxLen = lines.Max(l => l.Length);
        if (maxLen == 0) return new TableExtractionInfo();

        List<double> normBounds;
        if (customColBoundaries is { Count: > 0 })
        {
            normBounds = customColBoundaries.OrderBy(x => x).ToList();
        }
        else
        {
            // Normalize char positions to 0–1 so SplitLinesAtBoundaries works consistently
            normBounds = DetectColumnCharsFromText(lines, maxLen)
                .Select(c => (double)c / maxLen)
                .ToList();
        }

        var grid = SplitLinesAtBoundaries(lines, normBounds, maxLen);
        grid = RemoveEmptyColumns(grid);

        // Normalization runs after empty-column removal, so a column holding only whitespace is
        // dropped before its cells are cleaned.
        for (int r = 0; r < grid.Length; r++)
            for (int c = 0; c < grid[r].Length; c++)
                grid[r][c] = NormalizeCell(grid[r][c]);

        return new TableExtractionInfo { Grid = grid, ColBoundaries = normBounds.ToArray() };
    }

    /// <summary>
    /// Column boundaries from all lines: character positions where all lines but one have
    /// a space. This approach detects column separators even in tables where cells
    /// are grouped in sub-sections (e.g. "Total assets / Fixed assets") because it
    /// looks at EVERY line rather than clustering by Y position.
    /// </summary>
    private static List<int> DetectColumnCharsFromText(List<string> lines, int maxLen)
    {
        int[] count = new int[maxLen];
        foreach (var line in lines)
            for (int i = 0; i < Math.Min(line.Length, maxLen); i++)
                if (line[i] == ' ') count[i]++;

        int n   = lines.Count;
        // Require the space to be present in all lines but one.
        // When n == 1, (n-1) would be 0, making thresh = 0 and
        // every position would have "count < thresh" = false, creating
        // one huge column for the entire line — hence 1.0 for a single line.
        double thresh = n == 1 ? 1.0 : (double)(n - 1) / n;

        var boundaries = new List<int> { 0 };
        // True while scanning a run of column positions that qualify as separators; a boundary is
        // recorded where such a run ends, i.e. where the next column's text starts.
        bool gap = false;
        for (int i = 1; i < maxLen; i++)
        {
            double ratio = (double)count[i] / n;
            if      (ratio >= thresh && !gap)  gap = true;
            else if (ratio <  thresh  &&  gap)
            {
                gap = false;
                boundaries.Add(i);
            }
        }

        // Merge boundaries that are within 3 chars (noise / OCR artifacts)
        var merged = new List<int> { boundaries[0] };
        for (int i = 1; i < boundaries.Count; i++)
            if (boundaries[i] - merged[^1] >= 3) merged.Add(boundaries[i]);

        return merged;
    }

    /// <summary>Returns a new grid without the columns that are empty in every row.</summary>
    private static string[][] RemoveEmptyColumns(string[][] grid)
    {
        if (grid.Length == 0) return grid;
        int colCount = grid.Max(r => r.Length);
        var keep = new bool[colCount];
        for (int c = 0; c < colCount; c++)
            foreach (var row in grid)
                if (c < row.Length && !string.IsNullOrWhiteSpace(row[c])) { keep[c] = true; break; }

        // Columns are removed by index in every row, so cells keep their alignment across rows.
        return grid.Select(row => row.Where((_, c) => c < keep.Length && keep[c]).ToArray()).ToArray();
    }

    /// <summary>Splits each line at exact character-position boundaries (trimming whitespace).</summary>
    private static string[][] SplitLinesAtBoundaries(
        List<string> lines, List<double> colBoundsNorm, int maxLen)
    {
        int colCount = colBoundsNorm.Count;
        // Convert normalized 0–1 boundaries back to character positions for precise splitting
        var boundaryCharPositions = colBoundsNorm
            .Select(b => (int)Math.Round(b * maxLen))
            .OrderBy(c => c)
            .ToList();
        var result = new string[lines.Count][];
        for (int i = 0; i < lines.Count; i++)
        {
            var cells = new string[colCount];
            var line  = lines[i];
            for (int c = 0; c < colCount; c++)
            {
                // Both ends are clamped to the line length, so a short line yields empty trailing
                // cells instead of throwing.
                int start = Math.Min(boundaryCharPositions[c], line.Length);
                int end   = c + 1 < colCount ? Math.Min(boundaryCharPositions[c + 1], line.Length) : line.Length;
                cells[c]  = start < end ? line[start..end].Trim() : string.Empty;
            }
            result[i] = cells;
        }
        return result;
    }

    // ── Word-box path (OCR) ─────────────────────────────────────────────────

    /// <summary>
    /// Groups word boxes into rows by vertical position, detects (or uses the given)
    /// column boundaries and returns the resulting grid with its boundaries.
    /// </summary>
    public static TableExtractionInfo BuildGridWithInfo(IReadOnlyList<WordBox> words,
        IReadOnlyList<double>? customColBoundaries = null)
    {
        if (words is null || words.Count == 0) return new TableExtractionInfo();

        var rows = ClusterIntoRows(words);
        if (rows.Count == 0) return new TableExtractionInfo();

        List<double> colBounds;
        if (customColBoundaries is { Count: > 0 })
            colBounds = customColBoundaries.OrderBy(x => x).ToList();
        else
            colBounds = DetectColumnBoundaries(rows);

        var grid = BuildGridFromRows(rows, colBounds);
        return new TableExtractionInfo { Grid = grid, ColBoundaries = colBounds.ToArray() };
    }

    public static string[][] BuildGrid(IReadOnlyList<WordBox> words,
        IReadOnlyList<double>? customColBoundaries = null)
        => BuildGridWithInfo(words, customColBoundaries).Grid;

    private static string[][] BuildGridFromRows(List<List<WordBox>> rows, List<double> colBoundaries)
    {
        int colCount = colBoundaries.Count;
        var grid = new string[rows.Count][];
        for (int r = 0; r < rows.Count; r++)
        {
            var cells = new string[colCount];
            for (int c = 0; c < colCount; c++) cells[c] = string.Empty;

            foreach (var word in rows[r])
            {
                int col = AssignColumn(word, colBoundaries);
                // A word left of the first boundary still gets column 0 because only the right
                // edge is tested.
                if (col >= 0 && col < colCount)
                    cells[col] = string.IsNullOrEmpty(cells[col]) ? word.Text : cells[col] + " " + word.Text;
            }
            grid[r] = cells;
        }

        // Rows left entirely blank are dropped before minus-sign merging and normalization.
        grid = grid.Where(row => row.Any(c => !string.IsNullOrWhiteSpace(c))).ToArray();

        // A lone minus sign separated from its number is moved onto the following cell
        for (int r = 0; r < grid.Length; r++)
        {
            // Stops one short of the last column because each check looks at the cell to the
            // right.
            for (int c = 0; c < grid[r].Length - 1; c++)
            {
                var cell = grid[r][c].Trim();
                // Matches a hyphen, the minus sign U+2212 and an en dash; the merged value always
                // uses an ASCII hyphen.
                if (cell is "-" or "−" or "–")
                {
                    var next = grid[r][c + 1].Trim();
                    if (next.Length > 0 && (char.IsDigit(next[0]) || next[0] == '.'))
                    {
                        grid[r][c + 1] = "-" + next;
                        grid[r][c]     = string.Empty;
                    }
                }
            }
        }

        for (int r = 0; r < grid.Length; r++)
            for (int c = 0; c < grid[r].Length; c++)
                grid[r][c] = NormalizeCell(grid[r][c]);

        return grid;
    }

    /// <summary>
    /// Groups words whose vertical centres lie within 65 % of the median word height
    /// into the same row; each row is sorted left to right.
    /// </summary>
    private static List<List<WordBox>> ClusterIntoRows(IReadOnlyList<WordBox> words)
    {
        var heights = words.Where(w => w.H > 0).Select(w => w.H).OrderBy(h => h).ToList();
        // Tolerance is 65 % of the median positive height; with no positive heights a fallback
        // height of 0.02 is used, giving 0.013.
        double tolerance = (heights.Count > 0 ? heights[heights.Count / 2] : 0.02) * 0.65;

        var sorted = words.OrderBy(w => w.CenterY).ToList();
        var rows    = new List<List<WordBox>>();
        // Safe only because callers reject an empty word list before clustering.
        var current = new List<WordBox> { sorted[0] };
        double rowY = sorted[0].CenterY;

        for (int i = 1; i < sorted.Count; i++)
        {
            if (Math.Abs(sorted[i].CenterY - rowY) <= tolerance)
            {
                current.Add(sorted[i]);
                // The row centre is recomputed as the running average, so a row can drift slowly
                // down the page as words join it.
                rowY = current.Average(w => w.CenterY);
            }
            else
            {
                rows.Add(current.OrderBy(w => w.X).ToList());
                current = new List<WordBox> { sorted[i] };
                rowY    = sorted[i].CenterY;
            }
        }

        if (current.Count > 0) rows.Add(current.OrderBy(w => w.X).ToList());
        return rows;
    }

    /// <summary>
    /// Column starts are the left edges of words preceded by a gap well above the usual
    /// inter-word gap; starts closer than 0.04 are merged and their median is kept.
    /// </summary>
    private static List<double> DetectColumnBoundaries(List<List<WordBox>> rows)
    {
        if (rows.Count == 0) return new List<double> { 0 };

        var gaps = new List<double>();
        foreach (var row in rows)
            for (int i = 1; i < row.Count; i++)
                gaps.Add(Math.Max(0, row[i].X - (row[i - 1].X + row[i - 1].W)));

        // Zero gaps (touching or overlapping words) are excluded so they don't drag the percentile
        // down.
        gaps = gaps.Where(g => g > 0).OrderBy(g => g).ToList();

        double minGap;
        if (gaps.Count == 0)
        {
            minGap = 0.04;
        }
        else
        {
            // Example: 8 gaps take index 6; with p75 = 0.01 the threshold is max(0.03, 0.025) =
            // 0.03.
            double p75 = gaps[(int)(gaps.Count * 0.75)];
            minGap = Math.Max(0.03, p75 * 2.5);
        }

        // 0 is always a start, so the first column begins at the page's left edge.
        var starts = new List<double> { 0 };
        foreach (var row in rows)
            for (int i = 1; i < row.Count; i++)
                if (row[i].X - (row[i - 1].X + row[i - 1].W) >= minGap)
                    starts.Add(row[i].X);

        starts = starts.OrderBy(x => x).ToList();

        var clusters = new List<List<double>>();
        var cluster  = new List<double> { starts[0] };
        for (int i = 1; i < starts.Count; i++)
        {
            // Compared with the last member, not the first, so a chain of starts each within 0.04
            // forms one cluster however wide.
            if (starts[i] - cluster[^1] <= 0.04)
            {
                cluster.Add(starts[i]);
            }
            else
            {
                clusters.Add(cluster);
                cluster = new List<double> { starts[i] };
            }
        }
        clusters.Add(cluster);

        // The middle element of each sorted cluster is kept as its boundary.
        return clusters.Select(g => g[g.Count / 2]).OrderBy(x => x).ToList();
    }

    /// <summary>Index of the column whose span contains the word's horizontal centre.</summary>
    private static int AssignColumn(WordBox word, List<double> colBoundaries)
    {
        double x = word.CenterX;
        for (int c = 0; c < colBoundaries.Count; c++)
        {
            // The last column extends to 1.0, so coordinates are assumed normalised to 0–1.
            double right = c + 1 < colBoundaries.Count ? colBoundaries[c + 1] : 1.0;
            if (x < right) return c;
        }
        // Reached only when the centre is at or beyond 1.0; the word then goes to the last column.
        return colBoundaries.Count - 1;
    }

    private static readonly Regex _pctRegex  = new(@"(\d+?)0/0", RegexOptions.Compiled);
    private static readonly Regex _euroRegex = new(@"^(-?\d+)[,\.](\d{2})6$", RegexOptions.Compiled);

    private static string NormalizeCell(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return raw;
        // A percent sign misread as "0/0": "17.50/0" or "17.5 0/0" → "17.5%"
        var s = _pctRegex.Replace(raw.Replace(" 0/0", "0/0"), "$1%");
        // Euro sign misread as a trailing 6: "450,006" → "450,00"
        var m = _euroRegex.Match(s);
        if (m.Success) s = m.Groups[1].Value + "," + m.Groups[2].Value;

        // Dots are treated as thousands separators and commas as decimals when there is a comma
        // or the dots only group thousands: "1.234,50" becomes "1234.50" and "1.234" "1234".
        // Otherwise a dot is the decimal mark ("450.00") and a dotted date stays text.
        var cleaned = s.Replace("€","").Replace("$","").Replace("\u00A0"," ").Trim().Replace(" ","");
        if (cleaned.Contains(',') || Regex.IsMatch(cleaned, @"^-?\d{1,3}(?:\.\d{3})+$"))
            cleaned = cleaned.Replace(".","").Replace(",",".");
        // The cleaned form is returned only when it parses as a number; otherwise the text after
        // the percent and euro fixes is kept.
        return double.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out _)
            ? cleaned : s;
    }
}
