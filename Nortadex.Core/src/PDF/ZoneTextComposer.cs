using Nortadex.Core.Models;

namespace Nortadex.Core.PDF;

/// <summary>
/// Compose du texte multi-lignes à partir de mots avec bounding boxes.
/// Cœur du pipeline OCR ciblé.
/// </summary>
public static class ZoneTextComposer
{
    /// <summary>Seuil minimum d'intersection pour inclure un mot dans la zone.</summary>
    private const double MinOverlap = 0.5;

    /// <summary>
    /// Filtre les mots dont >50% de leur surface intersecte la zone et les compose en texte.
    /// </summary>
    public static string Compose(
        IReadOnlyList<WordPosition> words,
        double x, double y, double w, double h)
    {
        if (words is null || words.Count == 0) return string.Empty;

        var matching = words
            .Where(word => OverlapRatio(word.BoundingBox, x, y, w, h) >= MinOverlap)
            .ToList();

        if (matching.Count == 0) return string.Empty;

        return ComposeFromBoxes(matching.Select(word => new Box(
            word.Text,
            word.BoundingBox.X,
            word.BoundingBox.Y,
            word.BoundingBox.Width,
            word.BoundingBox.Height)));
    }

    /// <summary>
    /// Point d'entrée pur (testable sans PdfPig) : compose un texte depuis des boîtes normalisées.
    /// </summary>
    public static string ComposeFromBoxes(IEnumerable<Box> boxes)
    {
        var words = boxes.Where(b => !string.IsNullOrWhiteSpace(b.Text)).ToList();
        if (words.Count == 0) return string.Empty;

        // Tolérance de ligne adaptative : la médiane de hauteur de mot donne l'échelle
        // du texte local. 60% d'une hauteur de mot médiane reste sous l'espacement inter-ligne
        // typique (~120%), ce qui sépare correctement les lignes sans fusionner ni scinder.
        var medianHeight = words.Select(b => b.H).OrderBy(v => v).ToList();
        // Floor of 0.003 keeps lines apart when boxes have near-zero height. Example: median
        // height 0.02 gives tolerance 0.012.
        var lineTolerance = Math.Max(medianHeight[medianHeight.Count / 2] * 0.6, 0.003);
        // Sorting by vertical centre lets a single pass group lines; lineRef seeds from the first
        // word, so the first word never triggers a break.
        var ordered = words.OrderBy(b => b.Y + b.H / 2).ToList();
        var sb = new System.Text.StringBuilder();
        var line = new List<Box>();
        double lineRef = CenterY(ordered[0]);
        foreach (var word in ordered)
        {
            if (line.Count > 0 && Math.Abs(CenterY(word) - lineRef) > lineTolerance)
            {
                AppendLine(sb, line);
                line.Clear();
            }
            line.Add(word);
            // The reference follows the running mean of the line, so a slightly tilted line stays
            // grouped instead of splitting at its drift.
            lineRef = line.Average(CenterY);
        }
        AppendLine(sb, line);
        // The last pending line is flushed here; the loop only emits a line when the next one
        // starts.
        return sb.ToString().Trim();
    }

    private static double CenterY(Box word) => word.Y + word.H / 2;

    /// <summary>Émet une ligne : mots triés par X, espacement adaptatif (" " intra-colonne, "   " inter-colonne).</summary>
    private static void AppendLine(System.Text.StringBuilder sb, List<Box> line)
    {
        if (line.Count == 0) return;
        if (sb.Length > 0) sb.Append('\n');

        var ordered = line.OrderBy(word => word.X).ToList();
        // Espacement "large" alimenté par deux métriques adaptatives :
        // - proportions de mot : marge ≥ ~2.5x la largeur médiane de caractère (≈ espace de mot)
        // - hauteur de mot (headers agrandis) : marge ≥ 30% de la hauteur médiane
        // Le max des deux sépare les colonnes en préservant les phrases.
        var medianCharWidth = ordered.Select(w => w.W / Math.Max(1, w.Text.Length)).OrderBy(v => v).ToList();
        var medianHeight = ordered.Select(w => w.H).OrderBy(v => v).ToList();
        // Example: median char width 0.004 and height 0.02 give max(0.010, 0.006) = 0.010; wider
        // gaps print three spaces as a column break.
        double splitGap = Math.Max(2.5 * medianCharWidth[medianCharWidth.Count / 2], 0.3 * medianHeight[medianHeight.Count / 2]);
        for (int i = 0; i < ordered.Count; i++)
        {
            if (i > 0)
            {
                var prev = ordered[i - 1];
                // Overlapping words give a negative gap and are joined with a single space.
                var gap = ordered[i].X - (prev.X + prev.W);
                sb.Append(gap > splitGap ? "   " : " ");
            }
            sb.Append(ordered[i].Text);
        }
    }

    /// <summary>
    /// Filtre anti-faux-amis : true si le texte est exploitable pour le profil.
    /// Exigence : au moins un chiffre pour Number, Calcul, Date et InvoiceNumber ; sinon usable dès qu'un token non-vide.
    /// </summary>
    public static bool IsUsable(string text, ZoneOcrProfile profile)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        if (profile is ZoneOcrProfile.Number or ZoneOcrProfile.Calcul
            or ZoneOcrProfile.Date or ZoneOcrProfile.InvoiceNumber)
        {
            // One digit is enough, so "No 1" passes; the text is not checked against the profile
            // whitelist.
            return text.Any(char.IsDigit);
        }
        return true;
    }

    private static double OverlapRatio(BoundingBox box, double x, double y, double w, double h)
    {
        double boxArea = box.Width * box.Height;
        // Zero-area boxes score 0 and are never matched to a zone.
        if (boxArea <= 0) return 0;
        double ix = Math.Min(box.X + box.Width, x + w) - Math.Max(box.X, x);
        double iy = Math.Min(box.Y + box.Height, y + h) - Math.Max(box.Y, y);
        if (ix <= 0 || iy <= 0) return 0;
        // Ratio is relative to the word, not the zone: a word fully inside a larger zone scores
        // 1.0.
        return (ix * iy) / boxArea;
    }

    /// <summary>Boîte en coordonnées normalisées [0-1].</summary>
    public readonly record struct Box(string Text, double X, double Y, double W, double H);
}
