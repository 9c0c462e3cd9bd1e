namespace Nortadex.Core.Models;

/// <summary>
/// The pages found by a search across all documents, with the time it took.
/// </summary>
public class MultiDocSearchResult
{
    public string Query { get; set; } = string.Empty;
    public int TotalMatches { get; set; }
    public List<SearchResult> Results { get; set; } = new();
    public TimeSpan SearchDuration { get; set; }
    /// <summary>The duration as the add-in reads it.</summary>
    public double SearchDurationMs => SearchDuration.TotalMilliseconds;
}
