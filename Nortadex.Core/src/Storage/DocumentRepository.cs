/*
 * Stores imported PDF documents, their OCR words, extracted fields and page texts in a SQLite
 * database through Dapper, and reads them back as model objects. Every method opens its own
 * connection from the stored connection string and disposes it before returning, so no connection
 * or transaction is shared between calls. Documents and fields are written with INSERT OR REPLACE
 * keyed on id, so saving an existing id overwrites the whole row. Tags, metadata and field
 * bounding boxes are kept as JSON text, which the private mappers decode when rows are read.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using Nortadex.Core.Models;
using Nortadex.Core.PDF;

namespace Nortadex.Core.Storage;

public class DocumentRepository
{
    /// <summary>
    /// Built once in the constructor; each method creates a fresh SqliteConnection from it rather
    /// than holding one open.
    /// </summary>
    private readonly string _connectionString;

    public DocumentRepository(string dbPath)
    {
        _connectionString = $"Data Source={dbPath};";
    }

    // ── Documents ─────────────────────────────────────────────────────────────

    public async Task SaveDocumentAsync(PdfDocument doc)
    {
        using var conn = new SqliteConnection(_connectionString);
        // Tags and Metadata are written as JSON strings. A null collection serializes to the text
        // null, which MapDocument later turns back into an empty list or dictionary.
        await conn.ExecuteAsync(@"
            INSERT OR REPLACE INTO documents
            (id, file_name, file_path, stored_path, page_count, file_size_bytes,
             is_scanned, is_indexed, imported_at, indexed_at, tags, metadata)
            VALUES
            (@Id, @FileName, @FilePath, @StoredPath, @PageCount, @FileSizeBytes,
             @IsScanned, @IsIndexed, @ImportedAt, @IndexedAt, @Tags, @Metadata)",
            new
            {
                doc.Id, doc.FileName, doc.FilePath, doc.StoredPath, doc.PageCount,
                doc.FileSizeBytes, doc.IsScanned, doc.IsIndexed,
                doc.ImportedAt, doc.IndexedAt,
                Tags = JsonSerializer.Serialize(doc.Tags),
                Metadata = JsonSerializer.Serialize(doc.Metadata)
            });
    }

    public async Task<PdfDocument?> GetByIdAsync(string id)
    {
        using var conn = new SqliteConnection(_connectionString);
        var row = await conn.QueryFirstOrDefaultAsync(
            "SELECT * FROM documents WHERE id = @id", new { id });
        // Returns null when no row has this id; otherwise the dynamic row is converted by
        // MapDocument.
        return row == null ? null : MapDocument(row);
    }

    public async Task<List<PdfDocument>> GetDocumentsAsync()
    {
        using var conn = new SqliteConnection(_connectionString);
        var rows = await conn.QueryAsync(
            "SELECT * FROM documents ORDER BY imported_at DESC");
        return rows.Select(MapDocument).ToList();
    }

    public async Task DeleteDocumentAsync(string id)
    {
        using var conn = new SqliteConnection(_connectionString);
        // The connection must be opened explicitly because BeginTransactionAsync needs an open
        // connection; the Dapper calls without a transaction open and close their connections
        // themselves.
        await conn.OpenAsync();
        using var tx = await conn.BeginTransactionAsync();
        try
        {
            // Rows keyed by document_id in the four dependent tables are removed before the
            // documents row itself, and all five deletes commit or roll back together.
            await conn.ExecuteAsync("DELETE FROM cell_links WHERE document_id = @id", new { id }, tx);
            await conn.ExecuteAsync("DELETE FROM extracted_fields WHERE document_id = @id", new { id }, tx);
            await conn.ExecuteAsync("DELETE FROM fts_pages WHERE document_id = @id", new { id }, tx);
            await conn.ExecuteAsync("DELETE FROM page_words WHERE document_id = @id", new { id }, tx);
            await conn.ExecuteAsync("DELETE FROM documents WHERE id = @id", new { id }, tx);
            await tx.CommitAsync();
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    // ── Words (full OCR corpus) ───────────────────────────────────────────────

    /// <summary>
    /// Save all OCR words for a page, replacing any existing rows for that page.
    /// Wrapped in a single transaction so the entire page is atomic.
    /// </summary>
    public async Task SaveWordsAsync(
        string documentId, int pageNumber, IEnumerable<WordPosition> words)
    {
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();
        using var tx = await conn.BeginTransactionAsync();
        try
        {
            // Clearing the page first makes a repeated save replace that page's words instead of
            // appending duplicates.
            await conn.ExecuteAsync(
                "DELETE FROM page_words WHERE document_id = @documentId AND page_number = @pageNumber",
                new { documentId, pageNumber }, tx);

            // Words whose text is null, empty or whitespace are dropped. For example, 10 words
            // with 2 blank ones produce 8 rows.
            var rows = words
                .Where(w => !string.IsNullOrWhiteSpace(w.Text))
                .Select(w => new
                {
                    documentId,
                    pageNumber,
                    word = w.Text,
                    x = w.BoundingBox.X,
                    y = w.BoundingBox.Y,
                    w = w.BoundingBox.Width,
                    h = w.BoundingBox.Height
                })
                .ToList();

            // When every word was blank, the insert is skipped, but the delete still commits, so
            // the page ends up with no stored words.
            if (rows.Count > 0)
            {
                // Dapper runs this statement once for each element of the list, all inside the
                // same transaction.
                await conn.ExecuteAsync(@"INSERT INTO page_words (document_id, page_number, word, x, y, w, h)
                      VALUES (@documentId, @pageNumber, @word, @x, @y, @w, @h)",
                    rows, tx);
            }

            await tx.CommitAsync();
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>Load all OCR words for a page.</summary>
    public async Task<List<WordPosition>> GetWordsAsync(string documentId, int pageNumber)
    {
        using var conn = new SqliteConnection(_connectionString);
        // Ordering by rowid returns words in the order they were inserted, which follows the order
        // of the words passed to SaveWordsAsync.
        var rows = await conn.QueryAsync(@"SELECT word, x, y, w, h FROM page_words
              WHERE document_id = @documentId AND page_number = @pageNumber
              ORDER BY rowid",
            new { documentId, pageNumber });
        return rows.Select(r => new WordPosition
        {
            Text = (string)r.word,
            BoundingBox = new BoundingBox
            {
                X = (double)r.x, Y = (double)r.y,
                Width = (double)r.w, Height = (double)r.h
            }
        }).ToList();
    }

    /// <summary>Count total OCR words stored for a document.</summary>
    public async Task<int> CountWordsAsync(string documentId)
    {
        using var conn = new SqliteConnection(_connectionString);
        // Returns 0 for a document with no stored words or an unknown id.
        return await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM page_words WHERE document_id = @documentId",
            new { documentId });
    }

    public async Task MarkIndexedAsync(string id, int pageCount = 0)
    {
        using var conn = new SqliteConnection(_connectionString);
        // page_count is always overwritten. Calling with the default argument sets it to 0, and
        // indexed_at is set to the current UTC time.
        await conn.ExecuteAsync(
            "UPDATE documents SET is_indexed = 1, indexed_at = @now, page_count = @pageCount WHERE id = @id",
            new { id, now = DateTime.UtcNow, pageCount });
    }

    // ── Fields ────────────────────────────────────────────────────────────────

    public async Task SaveFieldsAsync(IEnumerable<ExtractedField> fields)
    {
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();
        // There is no catch here. If an insert throws, the transaction is disposed without
        // CommitAsync, so none of the fields from this call are saved.
        using var tx = await conn.BeginTransactionAsync();

        // Each field is upserted by its id. Type is stored as the enum name, which
        // GetFieldsOnPageAsync filters on and MapField parses back. An empty sequence commits an
        // empty transaction.
        foreach (var f in fields)
            await conn.ExecuteAsync(@"
                INSERT OR REPLACE INTO extracted_fields
                (id, document_id, field_type, raw_value, normalized_value,
                 page_number, bounding_box, context, ocr_confidence)
                VALUES
                (@Id, @DocumentId, @Type, @RawValue, @NormalizedValue,
                 @PageNumber, @BoundingBox, @Context, @OcrConfidence)",
                new
                {
                    f.Id, f.DocumentId, Type = f.Type.ToString(),
                    f.RawValue, f.NormalizedValue, f.PageNumber,
                    BoundingBox = JsonSerializer.Serialize(f.BoundingBox),
                    f.Context, f.OcrConfidence
                }, tx);

        await tx.CommitAsync();
    }

    public async Task<List<ExtractedField>> GetFieldsOnPageAsync(
        string documentId, int pageNumber, FieldType type)
    {
        using var conn = new SqliteConnection(_connectionString);
        // All three filters must match, with the field type compared as the enum's name string.
        var rows = await conn.QueryAsync(@"
            SELECT * FROM extracted_fields
            WHERE document_id = @docId AND page_number = @page AND field_type = @type",
            new { docId = documentId, page = pageNumber, type = type.ToString() });
        return rows.Select(MapField).ToList();
    }

    public async Task<Dictionary<int, string>> GetPageTextsAsync(string documentId)
    {
        using var conn = new SqliteConnection(_connectionString);
        var rows = await conn.QueryAsync(
            "SELECT page_number, page_text FROM fts_pages WHERE document_id = @docId",
            new { docId = documentId });
        // Keys are page numbers. ToDictionary throws if two rows for the document share a page
        // number.
        return rows.ToDictionary(r => (int)r.page_number, r => (string)r.page_text);
    }

    // ── Mappers ───────────────────────────────────────────────────────────────

    private static PdfDocument MapDocument(dynamic row) =>
        new()
        {
            Id = row.id,
            FileName = row.file_name,
            FilePath = row.file_path,
            StoredPath = row.stored_path,
            PageCount = (int)row.page_count,
            FileSizeBytes = (long)row.file_size_bytes,
            IsScanned = row.is_scanned == 1L,
            IsIndexed = row.is_indexed == 1L,
            ImportedAt = DateTime.Parse(row.imported_at),
            IndexedAt = row.indexed_at != null
                        ? DateTime.Parse(row.indexed_at) : null,
            Tags = JsonSerializer.Deserialize<List<string>>(
                       (string)(row.tags ?? "[]")) ?? new(),
            Metadata = JsonSerializer.Deserialize<Dictionary<string, string>>(
                       (string)(row.metadata ?? "{}")) ?? new()
        };

    /// <summary>
    /// Enum.Parse throws if the stored field_type is not a FieldType name. A null normalized_value
    /// or context becomes an empty string, and a null or JSON null bounding box becomes a default
    /// BoundingBox.
    /// </summary>
    private static ExtractedField MapField(dynamic row) =>
        new()
        {
            Id = row.id,
            DocumentId = row.document_id,
            Type = Enum.Parse<FieldType>(row.field_type),
            RawValue = row.raw_value,
            NormalizedValue = row.normalized_value ?? "",
            PageNumber = (int)row.page_number,
            BoundingBox = row.bounding_box != null
                          ? JsonSerializer.Deserialize<BoundingBox>(
                              (string)row.bounding_box) ?? new BoundingBox()
                          : new BoundingBox(),
            Context = row.context ?? "",
            OcrConfidence = row.ocr_confidence
        };
}
