namespace Nortadex.Core.Models;

/// <summary>
/// One page that matched a full-text search.
/// </summary>
public class SearchResult
{
    public string DocumentId { get; set; } = string.Empty;
    public string DocumentName { get; set; } = string.Empty;
    public int PageNumber { get; set; }
    public string Excerpt { get; set; } = string.Empty;
    public double Score { get; set; }
    public BoundingBox? HighlightBox { get; set; }
    public ExtractedField? MatchedField { get; set; }
}
