/*
 * Keeps a SQLite database that holds an FTS5 page index and the relational tables for documents,
 * extracted fields, cell links and recognised words. InitializeAsync creates every table and index
 * and has to run before pages are indexed or searched. Every method opens and disposes its own
 * connection, so no connection state is shared between calls. Pages are stored as one FTS row per
 * document and page. Searches run the user text as an exact phrase and return ranked excerpts.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Nortadex.Core.Models;

namespace Nortadex.Core.Search;

public class SearchIndex
{
    private readonly string _connectionString;
    private readonly ILogger<SearchIndex> _logger;

    public SearchIndex(string dbPath, ILogger<SearchIndex> logger)
    {
        // The path is inserted without quoting, so a path containing ';' would change the
        // connection options.
        _connectionString = $"Data Source={dbPath};";
        _logger = logger;
    }

    public async Task InitializeAsync()
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        // remove_diacritics lets "echeance" match "échéance". Page_number is UNINDEXED: it is
        // stored and returned but never matched by a query. Every statement uses IF NOT EXISTS, so
        // repeated calls leave existing data alone.
        await conn.ExecuteAsync(@"
            CREATE VIRTUAL TABLE IF NOT EXISTS fts_pages USING fts5(
                document_id,
                document_name,
                page_number UNINDEXED,
                page_text,
                tokenize = 'unicode61 remove_diacritics 1'
            );

            CREATE TABLE IF NOT EXISTS documents (
                id TEXT PRIMARY KEY,
                file_name TEXT NOT NULL,
                file_path TEXT NOT NULL,
                stored_path TEXT NOT NULL,
                page_count INTEGER,
                file_size_bytes INTEGER,
                is_scanned INTEGER,
                is_indexed INTEGER,
                imported_at TEXT,
                indexed_at TEXT,
                tags TEXT,
                metadata TEXT
            );

            CREATE TABLE IF NOT EXISTS extracted_fields (
                id TEXT PRIMARY KEY,
                document_id TEXT NOT NULL,
                field_type TEXT NOT NULL,
                raw_value TEXT NOT NULL,
                normalized_value TEXT,
                page_number INTEGER,
                bounding_box TEXT,
                context TEXT,
                ocr_confidence REAL,
                FOREIGN KEY (document_id) REFERENCES documents(id)
            );

            CREATE TABLE IF NOT EXISTS cell_links (
                id TEXT PRIMARY KEY,
                workbook_id TEXT NOT NULL,
                sheet_name TEXT NOT NULL,
                cell_address TEXT NOT NULL,
                cell_value TEXT,
                document_id TEXT NOT NULL,
                document_name TEXT,
                page_number INTEGER,
                source_box TEXT,
                extracted_raw_value TEXT,
                field_type TEXT,
                created_at TEXT,
                created_by TEXT,
                note TEXT,
                FOREIGN KEY (document_id) REFERENCES documents(id)
            );

            -- Cache des mots reconnus, avec leur position (0-1, origine haut gauche).
            -- Rempli à l'import : évite de relancer un OCR à chaque capture de zone.
            CREATE TABLE IF NOT EXISTS page_words (
                document_id TEXT NOT NULL,
                page_number INTEGER NOT NULL,
                word TEXT NOT NULL,
                x REAL NOT NULL,
                y REAL NOT NULL,
                w REAL NOT NULL,
                h REAL NOT NULL,
                FOREIGN KEY (document_id) REFERENCES documents(id)
            );

            CREATE INDEX IF NOT EXISTS idx_words_page ON page_words(document_id, page_number);
            CREATE INDEX IF NOT EXISTS idx_fields_document ON extracted_fields(document_id);
            CREATE INDEX IF NOT EXISTS idx_fields_type ON extracted_fields(field_type);
            CREATE INDEX IF NOT EXISTS idx_links_workbook ON cell_links(workbook_id);
            CREATE INDEX IF NOT EXISTS idx_links_cell ON cell_links(workbook_id, sheet_name, cell_address);
        ");
    }

    public async Task IndexPageAsync(string documentId, string documentName, int pageNumber, string text)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        // FTS5 tables have no unique key on document and page. Without this delete, indexing a
        // page again would add a second row, and searches would return the page twice.
        await conn.ExecuteAsync(
            "DELETE FROM fts_pages WHERE document_id = @docId AND page_number = @page",
            new { docId = documentId, page = pageNumber });

        await conn.ExecuteAsync(
            "INSERT INTO fts_pages (document_id, document_name, page_number, page_text) VALUES (@docId, @name, @page, @text)",
            new { docId = documentId, name = documentName, page = pageNumber, text });
    }

    public async Task<List<SearchResult>> SearchAsync(string query, int maxResults = 50)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        var sanitized = EscapeFtsQuery(query);

        // snippet takes column 3 (page_text), wraps matched terms in '*', marks cuts with '...'
        // and keeps up to 32 tokens. FTS5 rank is a bm25 score where more negative means more
        // relevant, so ascending order puts the best hits first.
        var rows = await conn.QueryAsync<dynamic>(@"
            SELECT document_id, document_name, page_number,
                   snippet(fts_pages, 3, '*', '*', '...', 32) as excerpt,
                   rank
            FROM fts_pages
            WHERE fts_pages MATCH @query
            ORDER BY rank
            LIMIT @limit", new { query = sanitized, limit = maxResults });

        // Math.Abs turns a rank of -4.2 into a score of 4.2, so higher means more relevant for
        // callers. A null rank gives 0.
        return rows.Select(r => new SearchResult
        {
            DocumentId = r.document_id,
            DocumentName = r.document_name,
            PageNumber = (int)r.page_number,
            Excerpt = (string?)r.excerpt ?? "",
            Score = r.rank is not null ? Math.Abs((double)r.rank) : 0
        }).ToList();
    }

    /// <summary>
    /// Doubling inner quotes and wrapping the whole text makes FTS5 read it as a single phrase.
    /// Operators such as OR, NEAR or '*' then count as plain words. For example, Total "net"
    /// becomes "Total ""net""", which matches the adjacent tokens total and net.
    /// </summary>
    private static string EscapeFtsQuery(string query)
    {
        // FTS5 supporte les guillemets pour phrases exactes.
        // On échappe les guillemets internes et wrappe dans des guillemets.
        var escaped = query.Replace("\"", "\"\"");
        return $"\"{escaped}\"";
    }
}
