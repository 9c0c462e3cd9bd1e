/*
 * Maps the /api/links routes that create, list, look up and delete links between workbook cells
 * and documents, with each handler passing storage to the injected LinkRepository. Creation checks
 * the required fields, fills in an id, saves the link, and then points the Location header at the
 * per-cell lookup route, so the new link can be fetched by workbook, sheet and cell.
 */
using Nortadex.Core.Models;
using Nortadex.Core.Storage;

namespace Nortadex.Service.Endpoints;

/// <summary>
/// API endpoints pour les liens cross-classeurs Excel → Documents.
/// </summary>
public static class LinkEndpoints
{
    public static void MapLinkEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/links");

        // POST /api/links — Créer un lien
        group.MapPost("/", async (CellLink link, LinkRepository repo) =>
        {
            if (string.IsNullOrWhiteSpace(link.DocumentId))
                return Results.BadRequest(new { error = "DocumentId est requis" });
            if (string.IsNullOrWhiteSpace(link.CellAddress))
                return Results.BadRequest(new { error = "CellAddress est requis" });

            // A caller-supplied Id is kept, and only a blank one is replaced by a new GUID. This
            // happens before saving, so the stored link and the returned link carry the same id.
            if (string.IsNullOrWhiteSpace(link.Id))
                link.Id = Guid.NewGuid().ToString();

            await repo.SaveLinkAsync(link);

            // Each segment is escaped so that a sheet name with spaces or slashes stays one
            // segment, for example "Q1/Ventes" becomes "Q1%2FVentes". A null WorkbookId or
            // SheetName becomes an empty segment.
            var url = $"/api/links/cell/{Uri.EscapeDataString(link.WorkbookId ?? string.Empty)}/{Uri.EscapeDataString(link.SheetName ?? string.Empty)}/{Uri.EscapeDataString(link.CellAddress)}";
            return Results.Created(url, link);
        });

        // GET /api/links/{workbookId} — Lister les liens d'un classeur
        group.MapGet("/{workbookId}", async (string workbookId, LinkRepository repo) =>
        {
            var links = await repo.GetLinksForWorkbookAsync(workbookId);
            return Results.Ok(links);
        });

        // GET /api/links/cell/{workbookId}/{sheet}/{cell} — Lien pour une cellule
        group.MapGet("/cell/{workbookId}/{sheet}/{cell}", async (string workbookId, string sheet, string cell, LinkRepository repo) =>
        {
            var link = await repo.GetLinkAsync(workbookId, sheet, cell);
            // A null result from the repository means no link is stored for that cell and gives a
            // 404.
            return link is null ? Results.NotFound() : Results.Ok(link);
        });

        // DELETE /api/links/{id} — Supprimer un lien
        group.MapDelete("/{id}", async (string id, LinkRepository repo) =>
        {
            // The repository's outcome is not checked, so an unknown id still answers 204.
            await repo.DeleteLinkAsync(id);
            return Results.NoContent();
        });
    }
}
