/*
 * Maps the /api/search routes: a full-text query across documents through MultiDocSearcher, and a
 * lookup of one document page's fields of a given type through DocumentRepository. Both routes
 * parse the field type name without regard to case. The search route ignores an unknown name,
 * while the field route rejects it.
 */
using Nortadex.Core.Models;
using Nortadex.Core.Search;
using Nortadex.Core.Storage;

namespace Nortadex.Service.Endpoints;

/// <summary>
/// API endpoints pour la recherche full-text multi-documents et filtres additionnels.
/// </summary>
public static class SearchEndpoints
{
    public static void MapSearchEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/search");

        // GET /api/search?q=... — Recherche FTS multi-documents
        group.MapGet("/", async (
            string q,
            string? fieldType,
            MultiDocSearcher searcher,
            int maxResults = 50) =>
        {
            if (string.IsNullOrWhiteSpace(q))
                return Results.BadRequest(new { error = "Le paramètre 'q' est requis" });

            // A maxResults of 0 becomes 50, and the value is then held between 1 and 500, so 1000
            // gives 500 and -5 gives 1. An unparseable fieldType yields null, and the search then
            // runs with no field filter instead of failing.
            var options = new SearchOptions
            {
                MaxResults = Math.Clamp(maxResults == 0 ? 50 : maxResults, 1, 500),
                FieldType = fieldType is not null
                    && Enum.TryParse<FieldType>(fieldType, ignoreCase: true, out var ft)
                    ? ft
                    : null
            };

            var result = await searcher.SearchAsync(q, options);
            return Results.Ok(result);
        });

        // GET /api/search/fields?docId=&page=&type=
        group.MapGet("/fields", async (string docId, int page, string type, DocumentRepository repo) =>
        {
            // For example, type=abc returns 400 with the bad value echoed, while type=DATE matches
            // the same enum member as "Date" would.
            if (!Enum.TryParse<FieldType>(type, ignoreCase: true, out var ft))
                return Results.BadRequest(new { error = "Type inconnu: " + type });

            var fields = await repo.GetFieldsOnPageAsync(docId, page, ft);
            return Results.Ok(fields);
        });
    }
}
