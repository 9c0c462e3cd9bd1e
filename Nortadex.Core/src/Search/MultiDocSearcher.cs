/*
 * Runs a full-text search over indexed pages, then narrows the hits by document list, by extracted
 * field type and by import date, in that order. Each filter works on the output of the one before
 * it. The field-type step asks the repository for the fields on each hit's page and can turn one
 * page into several results. The date step loads every document to decide which ids pass.
 */
using Microsoft.Extensions.Logging;
using Nortadex.Core.Models;
using Nortadex.Core.Storage;

namespace Nortadex.Core.Search;

public class MultiDocSearcher
{
    private readonly SearchIndex _searchIndex;
    private readonly DocumentRepository _documentRepo;
    private readonly ILogger<MultiDocSearcher> _logger;

    public MultiDocSearcher(
        SearchIndex searchIndex,
        DocumentRepository documentRepo,
        ILogger<MultiDocSearcher> logger)
    {
        _searchIndex = searchIndex;
        _documentRepo = documentRepo;
        _logger = logger;
    }

    public async Task<MultiDocSearchResult> SearchAsync(
        string query,
        SearchOptions options,
        CancellationToken cancellationToken = default)
    {
        // Elapsed time covers the text search and all filter steps, including the repository
        // round-trips.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        _logger.LogInformation("Recherche multi-docs: '{Query}'", query);

        // 1. FTS5 text search
        var rawResults = await _searchIndex.SearchAsync(query, options.MaxResults);

        // Limit to the requested documents, when a list is given
        if (options.DocumentIds is { Count: > 0 })
            rawResults = rawResults.Where(r => options.DocumentIds.Contains(r.DocumentId)).ToList();

        // 2. Apply field type filter
        if (options.FieldType.HasValue)
        {
            // Get fields for each result page and filter
            var filteredResults = new List<SearchResult>();
            // One repository query per hit, so this step costs as many round-trips as the text
            // search returned rows.
            foreach (var result in rawResults)
            {
                // The token is checked only here, between repository calls. The other steps run to
                // completion.
                cancellationToken.ThrowIfCancellationRequested();
                var fields = await _documentRepo.GetFieldsOnPageAsync(
                    result.DocumentId, result.PageNumber, options.FieldType.Value);
                
                // Check if query matches any field value on this page
                foreach (var field in fields)
                {
                    // A page gets one result per matching field, so a page with two matching
                    // fields of the type appears twice. A page with none is dropped.
                    if (MatchesFieldQuery(field, query))
                    {
                        filteredResults.Add(new SearchResult
                        {
                            DocumentId = result.DocumentId,
                            DocumentName = result.DocumentName,
                            PageNumber = result.PageNumber,
                            Excerpt = result.Excerpt,
                            Score = result.Score,
                            HighlightBox = result.HighlightBox,
                            MatchedField = field
                        });
                    }
                }
            }
            // TotalMatches counts these per-field results, not distinct pages.
            rawResults = filteredResults;
        }

        // 3. Apply date filters
        if (options.ImportedAfter.HasValue || options.ImportedBefore.HasValue)
        {
            // Both bounds are inclusive. When only one bound is set, the other side is open.
            var allDocs = await _documentRepo.GetDocumentsAsync();
            var validDocIds = allDocs
                .Where(d => (!options.ImportedAfter.HasValue || d.ImportedAt >= options.ImportedAfter.Value) &&
                            (!options.ImportedBefore.HasValue || d.ImportedAt <= options.ImportedBefore.Value))
                .Select(d => d.Id)
                .ToHashSet();
            
            rawResults = rawResults.Where(r => validDocIds.Contains(r.DocumentId)).ToList();
        }

        stopwatch.Stop();

        return new MultiDocSearchResult
        {
            Query = query,
            TotalMatches = rawResults.Count,
            Results = rawResults,
            SearchDuration = stopwatch.Elapsed
        };
    }

    /// <summary>
    /// The whole query is matched as a case-insensitive substring, not as FTS tokens. Searching
    /// "12,5" therefore matches a raw value "112,50".
    /// </summary>
    private static bool MatchesFieldQuery(ExtractedField field, string query)
    {
        // Check if the query matches the field's raw or normalized value
        return field.RawValue.Contains(query, StringComparison.OrdinalIgnoreCase) ||
               field.NormalizedValue.Contains(query, StringComparison.OrdinalIgnoreCase);
    }
}

public class SearchOptions
{
    public FieldType? FieldType { get; set; }
    public DateTime? ImportedAfter { get; set; }
    public DateTime? ImportedBefore { get; set; }
    public List<string>? DocumentIds { get; set; }
    /// <summary>
    /// The search index is asked for exactly this many rows before any filtering, so the final
    /// count can be lower.
    /// </summary>
    public int MaxResults { get; set; } = 100;
}
