/*
 * Stores and reads links between a spreadsheet cell and a place in a source document, kept in the
 * SQLite table cell_links through Dapper. Each method opens its own connection from the stored
 * connection string, so calls share no connection. Saving writes the bounding box as JSON and the
 * field type as text. Reads rebuild each row through MapLink.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using Nortadex.Core.Models;

namespace Nortadex.Core.Storage;

public class LinkRepository
{
    private readonly string _connectionString;

    public LinkRepository(string dbPath)
    {
        _connectionString = $"Data Source={dbPath};";
    }

    public async Task SaveLinkAsync(CellLink link)
    {
        using var conn = new SqliteConnection(_connectionString);
        // INSERT OR REPLACE deletes any existing row that clashes on a unique or primary key and
        // inserts this one, so a second save of the same key overwrites it instead of failing.
        await conn.ExecuteAsync("""
            INSERT OR REPLACE INTO cell_links
            (id, workbook_id, sheet_name, cell_address, cell_value,
             document_id, document_name, page_number, source_box,
             extracted_raw_value, field_type, created_at, created_by, note)
            VALUES
            (@Id, @WorkbookId, @SheetName, @CellAddress, @CellValue,
             @DocumentId, @DocumentName, @PageNumber, @SourceBox,
             @ExtractedRawValue, @FieldType, @CreatedAt, @CreatedBy, @Note)
            """, new
        {
            link.Id, link.WorkbookId, link.SheetName, link.CellAddress,
            link.CellValue, link.DocumentId, link.DocumentName,
            link.PageNumber,
            SourceBox = JsonSerializer.Serialize(link.SourceBox),
            link.ExtractedRawValue, FieldType = link.FieldType.ToString(),
            link.CreatedAt, link.CreatedBy, link.Note
        });
    }

    public async Task<CellLink?> GetLinkAsync(string workbookId, string sheetName, string cellAddress)
    {
        using var conn = new SqliteConnection(_connectionString);
        // If several rows share the three columns, only the first one SQLite returns is mapped. No
        // match gives null.
        var row = await conn.QueryFirstOrDefaultAsync(
            "SELECT * FROM cell_links WHERE workbook_id = @wbId AND sheet_name = @sheet AND cell_address = @cell",
            new { wbId = workbookId, sheet = sheetName, cell = cellAddress });

        return row is not null ? MapLink(row) : null;
    }

    public async Task<List<CellLink>> GetLinksForWorkbookAsync(string workbookId)
    {
        using var conn = new SqliteConnection(_connectionString);
        // Newest first, ordered by the stored created_at value.
        return (await conn.QueryAsync("SELECT * FROM cell_links WHERE workbook_id = @wbId ORDER BY created_at DESC",
            new { wbId = workbookId })).Select(MapLink).ToList();
    }

    public async Task DeleteLinkAsync(string id)
    {
        using var conn = new SqliteConnection(_connectionString);
        // Deleting an id that is not present affects no rows and raises nothing.
        await conn.ExecuteAsync("DELETE FROM cell_links WHERE id = @id", new { id });
    }

    /// <summary>
    /// Null text columns become empty strings and a null source_box stays null. page_number is cast
    /// to int, and created_at is read as a string and parsed with DateTime.Parse.
    /// </summary>
    private static CellLink MapLink(dynamic row) => new()
    {
        Id = row.id,
        WorkbookId = row.workbook_id,
        SheetName = row.sheet_name,
        CellAddress = row.cell_address,
        CellValue = row.cell_value ?? "",
        DocumentId = row.document_id,
        DocumentName = row.document_name ?? "",
        PageNumber = (int)row.page_number,
        SourceBox = row.source_box is not null ? JsonSerializer.Deserialize<BoundingBox>((string)row.source_box) : null,
        ExtractedRawValue = row.extracted_raw_value ?? "",
        FieldType = row.field_type ?? "",
        CreatedAt = DateTime.Parse(row.created_at),
        CreatedBy = row.created_by ?? "",
        Note = row.note ?? ""
    };
}
