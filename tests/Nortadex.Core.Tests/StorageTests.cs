/*
 * Checks the storage layer. SearchIndex, DocumentRepository and LinkRepository all open one
 * database file in a fresh temp folder for each test. This lets one test check that deleting a
 * document also clears words, fields, indexed page text and cell links stored by the other
 * classes. The helpers build a document, word and field with fixed sample values.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Nortadex.Core.Models;
using Nortadex.Core.PDF;
using Nortadex.Core.Search;
using Nortadex.Core.Storage;
using Nortadex.Tests;

namespace Nortadex.Core.Tests;

public class StorageTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with an empty database.
    /// </summary>
    private readonly string _db = Path.Combine(TestPdfs.TempFolder(), "nortadex.db");
    private readonly SearchIndex _index;
    private readonly DocumentRepository _docs;
    private readonly LinkRepository _links;

    public StorageTests()
    {
        _index = new SearchIndex(_db, NullLogger<SearchIndex>.Instance);
        // A constructor cannot await, so the index is initialized by blocking, before either
        // repository is created.
        _index.InitializeAsync().GetAwaiter().GetResult();
        _docs = new DocumentRepository(_db);
        _links = new LinkRepository(_db);
    }

    private static PdfDocument Doc(string id, string name) => new()
    {
        Id = id, FileName = name, FilePath = name, StoredPath = "/tmp/" + id + ".pdf",
        PageCount = 2, FileSizeBytes = 1234, IsScanned = true, ImportedAt = DateTime.UtcNow,
        Tags = ["audit"], Metadata = new() { ["Title"] = "Facture" },
    };

    private static WordPosition Word(string text, double x) =>
        new() { Text = text, BoundingBox = new BoundingBox { X = x, Y = 0.1, Width = 0.05, Height = 0.02 } };

    /// <summary>
    /// Each field gets a new GUID id, so several fields saved together never share an id.
    /// </summary>
    private static ExtractedField Field(string docId, int page, FieldType type, string raw) => new()
    {
        Id = Guid.NewGuid().ToString(), DocumentId = docId, PageNumber = page, Type = type,
        RawValue = raw, NormalizedValue = raw, BoundingBox = new BoundingBox { X = 0.1, Y = 0.2, Width = 0.3, Height = 0.04 },
        Context = "ctx", OcrConfidence = 0.9,
    };

    [Fact]
    public async Task Document_round_trip_then_delete_removes_every_dependent_row()
    {
        await _docs.SaveDocumentAsync(Doc("d1", "a.pdf"));
        // The word " " is blank and is not stored, so two words are counted afterwards.
        await _docs.SaveWordsAsync("d1", 1, [Word("Total", 0.1), Word(" ", 0.2), Word("12,50", 0.3)]);
        await _docs.SaveFieldsAsync([Field("d1", 1, FieldType.Amount, "12,50")]);
        await _index.IndexPageAsync("d1", "a.pdf", 1, "Total 12,50");
        await _links.SaveLinkAsync(new CellLink { Id = "l1", WorkbookId = "wb", SheetName = "S", CellAddress = "A1", DocumentId = "d1", CreatedAt = DateTime.UtcNow });
        // Marks the document as indexed with 2 pages. The later assertions check IsIndexed and
        // PageCount after this call.
        await _docs.MarkIndexedAsync("d1", 2);

        var doc = await _docs.GetByIdAsync("d1");
        Assert.NotNull(doc);
        Assert.True(doc.IsScanned);
        Assert.True(doc.IsIndexed);
        Assert.Equal(2, doc.PageCount);
        Assert.Equal(["audit"], doc.Tags);
        Assert.Equal("Facture", doc.Metadata["Title"]);
        Assert.Equal(2, await _docs.CountWordsAsync("d1"));   // the blank word is dropped
        Assert.Single(await _docs.GetDocumentsAsync());

        // Deleting the document must also remove its words, fields, page texts and cell links, as
        // the checks below confirm.
        await _docs.DeleteDocumentAsync("d1");

        Assert.Null(await _docs.GetByIdAsync("d1"));
        Assert.Equal(0, await _docs.CountWordsAsync("d1"));
        Assert.Empty(await _docs.GetFieldsOnPageAsync("d1", 1, FieldType.Amount));
        Assert.Empty(await _docs.GetPageTextsAsync("d1"));
        Assert.Empty(await _links.GetLinksForWorkbookAsync("wb"));
    }

    [Fact]
    public async Task Words_are_replaced_per_page_and_fields_are_read_per_page_and_type()
    {
        await _docs.SaveDocumentAsync(Doc("d2", "b.pdf"));
        await _docs.SaveWordsAsync("d2", 1, [Word("old", 0.1)]);
        await _docs.SaveWordsAsync("d2", 2, [Word("page2", 0.1)]);
        // Saving page 1 again replaces its words and leaves page 2 alone: 2 + 1 = 3 words in
        // total.
        await _docs.SaveWordsAsync("d2", 1, [Word("new", 0.1), Word("words", 0.2)]);

        var page1 = await _docs.GetWordsAsync("d2", 1);
        Assert.Equal(["new", "words"], page1.Select(w => w.Text));
        Assert.Equal(0.2, page1[1].BoundingBox.X, 6);
        Assert.Equal(3, await _docs.CountWordsAsync("d2"));

        await _docs.SaveFieldsAsync([
            Field("d2", 1, FieldType.Amount, "10,00"),
            Field("d2", 1, FieldType.Date, "01/02/2024"),
            Field("d2", 2, FieldType.Amount, "20,00")]);

        var amounts = await _docs.GetFieldsOnPageAsync("d2", 1, FieldType.Amount);
        var field = Assert.Single(amounts);
        Assert.Equal("10,00", field.RawValue);
        Assert.Equal(0.3, field.BoundingBox.Width, 6);
        Assert.Equal(0.9, field.OcrConfidence, 6);
    }

    [Fact]
    public async Task Links_are_saved_replaced_listed_and_deleted()
    {
        await _docs.SaveDocumentAsync(Doc("d", "d.pdf"));
        var box = new BoundingBox { X = 0.1, Y = 0.2, Width = 0.3, Height = 0.4 };
        await _links.SaveLinkAsync(new CellLink { Id = "l1", WorkbookId = "wb", SheetName = "Feuil'1", CellAddress = "B2", DocumentId = "d", PageNumber = 3, SourceBox = box, FieldType = "Amount", CreatedAt = DateTime.UtcNow });
        // A second save for the same workbook, sheet and cell replaces the whole record.
        // PageNumber becomes 4, and SourceBox becomes null because this save has none; the old
        // values are not merged in.
        await _links.SaveLinkAsync(new CellLink { Id = "l1", WorkbookId = "wb", SheetName = "Feuil'1", CellAddress = "B2", DocumentId = "d", PageNumber = 4, CellValue = "12", CreatedAt = DateTime.UtcNow });
        // The same document linked from another workbook. It must not appear in the list for "wb".
        await _links.SaveLinkAsync(new CellLink { Id = "l2", WorkbookId = "other", SheetName = "S", CellAddress = "A1", DocumentId = "d", CreatedAt = DateTime.UtcNow });

        var link = await _links.GetLinkAsync("wb", "Feuil'1", "B2");
        Assert.NotNull(link);
        Assert.Equal(4, link.PageNumber);
        Assert.Equal("12", link.CellValue);
        Assert.Null(link.SourceBox);
        Assert.Single(await _links.GetLinksForWorkbookAsync("wb"));
        Assert.Null(await _links.GetLinkAsync("wb", "Feuil'1", "C3"));

        // Saving again with a box stores its values, and Height comes back as 0.4.
        await _links.SaveLinkAsync(new CellLink { Id = "l1", WorkbookId = "wb", SheetName = "Feuil'1", CellAddress = "B2", DocumentId = "d", SourceBox = box, CreatedAt = DateTime.UtcNow });
        Assert.Equal(0.4, (await _links.GetLinkAsync("wb", "Feuil'1", "B2"))!.SourceBox!.Height, 6);

        // Deleting by id removes only the "wb" link. The link in "other" has a different id.
        await _links.DeleteLinkAsync("l1");
        Assert.Empty(await _links.GetLinksForWorkbookAsync("wb"));
        Assert.Single(await _links.GetLinksForWorkbookAsync("other"));
    }

    [Fact]
    public async Task Search_ignores_accents_treats_quotes_as_text_and_reindexing_replaces_a_page()
    {
        await _index.IndexPageAsync("d1", "a.pdf", 1, "Relevé bancaire de la société");
        await _index.IndexPageAsync("d2", "b.pdf", 1, "Le fournisseur \"ACME\" facture");
        await _index.IndexPageAsync("d2", "b.pdf", 2, "old text");
        await _index.IndexPageAsync("d2", "b.pdf", 2, "nouveau texte");

        // "RELEVE" matches "Relevé": case and accents are both ignored.
        var hit = Assert.Single(await _index.SearchAsync("RELEVE bancaire"));
        Assert.Equal("d1", hit.DocumentId);
        // The excerpt contains a '*' marker, and the hit has a positive score.
        Assert.Contains("*", hit.Excerpt);
        Assert.True(hit.Score > 0);

        Assert.Equal("d2", Assert.Single(await _index.SearchAsync("\"ACME\"")).DocumentId);
        // Returns nothing, although each page holds one of the two words, so OR is not applied as
        // an operator.
        Assert.Empty(await _index.SearchAsync("ACME OR société"));
        // Indexing page 2 again replaced "old text", so the old words are no longer found.
        Assert.Empty(await _index.SearchAsync("old"));
        Assert.Equal(2, Assert.Single(await _index.SearchAsync("nouveau")).PageNumber);
    }

    [Fact]
    public async Task MultiDocSearcher_field_filter_keeps_pages_whose_fields_match()
    {
        await _docs.SaveDocumentAsync(Doc("d1", "a.pdf"));
        await _index.IndexPageAsync("d1", "a.pdf", 1, "Total 1234,56 payé");
        await _index.IndexPageAsync("d1", "a.pdf", 2, "Report 1234,56");
        await _index.IndexPageAsync("d2", "b.pdf", 1, "Solde 1234,56");
        await _docs.SaveFieldsAsync([Field("d1", 1, FieldType.Amount, "1234,56")]);
        var searcher = new MultiDocSearcher(_index, _docs, NullLogger<MultiDocSearcher>.Instance);

        // The amount appears on three indexed pages across two documents.
        var all = await searcher.SearchAsync("1234,56", new SearchOptions());
        // Only d1 page 1 has a saved Amount field with this value, so the Amount filter keeps just
        // that page and fills in MatchedField. The Date filter keeps nothing.
        var amounts = await searcher.SearchAsync("1234,56", new SearchOptions { FieldType = FieldType.Amount });
        var dates = await searcher.SearchAsync("1234,56", new SearchOptions { FieldType = FieldType.Date });
        var d2 = await searcher.SearchAsync("1234,56", new SearchOptions { DocumentIds = ["d2"] });

        Assert.Equal(3, all.TotalMatches);
        Assert.Equal("d2", Assert.Single(d2.Results).DocumentId);
        Assert.Equal(1, Assert.Single(amounts.Results).PageNumber);
        Assert.NotNull(amounts.Results[0].MatchedField);
        Assert.Empty(dates.Results);
    }
}
