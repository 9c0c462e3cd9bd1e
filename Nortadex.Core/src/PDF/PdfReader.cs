using Microsoft.Extensions.Logging;
using Nortadex.Core.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using PdfDocument = UglyToad.PdfPig.PdfDocument;

namespace Nortadex.Core.PDF;

/// <summary>
/// Lit les PDF avec PdfPig : contenu natif (avec positions x/y), détection
/// searchable (texte embarqué), métadonnées.
/// </summary>
public class PdfReader
{
    private readonly ILogger<PdfReader> _logger;

    public PdfReader(ILogger<PdfReader> logger) => _logger = logger;

    /// <summary>
    /// Un PDF est "searchable" s'il contient du texte natif
    /// (détection simple : au moins 50 caractères sur la première page).
    /// </summary>
    public bool IsSearchable(string pdfPath)
    {
        try
        {
            using var document = PdfDocument.Open(pdfPath);
            var firstPage = document.GetPage(1);
            return firstPage.Text.Length >= 50;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Impossible de détecter si {Path} est searchable", pdfPath);
            return false;
        }
    }

    public List<PageContent> ExtractAllPages(string pdfPath)
    {
        var pages = new List<PageContent>();
        using var document = PdfDocument.Open(pdfPath);
        foreach (var page in document.GetPages())
        {
            var words = page.GetWords().ToList();
            var text = string.Join(" ", words.Select(w => w.Text));

            pages.Add(new PageContent
            {
                PageNumber = page.Number,
                Text = text,
                Words = words.Select(w => new WordPosition
                {
                    Text = w.Text,
                    BoundingBox = new BoundingBox
                    {
                        // PdfPig utilise un espace avec Y qui monte depuis le bas :
                        // on normalise en 0..1 avec Y qui descend depuis le haut.
                        X = w.BoundingBox.Left / page.Width,
                        Y = 1.0 - ((w.BoundingBox.Bottom + w.BoundingBox.Height) / page.Height),
                        Width = w.BoundingBox.Width / page.Width,
                        Height = w.BoundingBox.Height / page.Height
                    }
                }).ToList()
            });
        }
        return pages;
    }

    public Dictionary<string, string> ExtractMetadata(string pdfPath)
    {
        var metadata = new Dictionary<string, string>();
        using var document = PdfDocument.Open(pdfPath);
        var info = document.Information;
        if (!string.IsNullOrEmpty(info.Title)) metadata["Title"] = info.Title;
        if (!string.IsNullOrEmpty(info.Author)) metadata["Author"] = info.Author;
        if (!string.IsNullOrEmpty(info.Subject)) metadata["Subject"] = info.Subject;
        if (!string.IsNullOrEmpty(info.Creator)) metadata["Creator"] = info.Creator;
        if (!string.IsNullOrEmpty(info.Producer)) metadata["Producer"] = info.Producer;
        if (!string.IsNullOrEmpty(info.CreationDate)) metadata["CreationDate"] = info.CreationDate;
        if (!string.IsNullOrEmpty(info.ModifiedDate)) metadata["ModifiedDate"] = info.ModifiedDate;
        return metadata;
    }

    public int GetPageCount(string pdfPath)
    {
        using var document = PdfDocument.Open(pdfPath);
        return document.NumberOfPages;
    }
}

public class PageContent
{
    public int PageNumber { get; set; }
    public string Text { get; set; } = string.Empty;
    public List<WordPosition> Words { get; set; } = new();
}

public class WordPosition
{
    public string Text { get; set; } = string.Empty;
    public BoundingBox BoundingBox { get; set; } = new();
}

/// <summary>
/// Boîte englobante d'un mot avec son texte.
/// </summary>
public class WordBox
{
    public string Text { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public double CenterX => X + W / 2;
    public double CenterY => Y + H / 2;
}

/// <summary>
/// Résultat d'extraction de table native : grille logique + limites de colonnes.
/// </summary>
public class TableExtractionInfo
{
    public string[][] Grid { get; set; } = Array.Empty<string[]>();
    public double[] ColBoundaries { get; set; } = Array.Empty<double>();
}
