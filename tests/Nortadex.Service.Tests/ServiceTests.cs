/*
 * End-to-end tests that drive the hosted service over HTTP through the shared fixture's client.
 * They check both the JSON and header responses and, through `Count`, the SQLite file in the
 * fixture's data folder. Every test shares one host and one database, and starts from the
 * fixture's two imported, completed documents. Tests that need more data import their own PDFs or
 * use their own workbook id, so the shared documents and the `wb` links stay as other tests expect
 * them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Nortadex.Tests;
using SkiaSharp;

namespace Nortadex.Service.Tests;

/// <summary>
/// Joins the `service` collection, so every test receives the same `ServiceFixture` instance
/// instead of starting a new host.
/// </summary>
[Collection("service")]
public class ServiceTests(ServiceFixture service)
{
    private HttpClient Client => service.Client;

    private static string Str(JsonElement e, string name) => e.GetProperty(name).ToString();

    /// <summary>
    /// Reads the database directly to count a document's rows in one table. Pooling=False makes
    /// disposing the connection really close the file. The table name is interpolated, so only the
    /// literal names used in this class should reach it; the id is bound as a parameter. `COUNT(*)`
    /// comes back from SQLite as a 64-bit integer, hence the cast to long.
    /// </summary>
    private long Count(string table, string id)
    {
        using var conn = new SqliteConnection($"Data Source={Path.Combine(service.DataFolder, "nortadex.db")};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT COUNT(*) FROM {table} WHERE document_id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        return (long)cmd.ExecuteScalar()!;
    }

    [Fact]
    public async Task Health_and_status_answer()
    {
        var health = await Client.GetFromJsonAsync<JsonElement>("/health");
        var status = await Client.GetFromJsonAsync<JsonElement>("/api/status");

        Assert.True(health.GetProperty("ok").GetBoolean());
        Assert.True(status.GetProperty("running").GetBoolean());
        // Zero pending imports holds only because the fixture waits for both of its imports to
        // finish before any test runs.
        Assert.Equal(0, status.GetProperty("pendingImports").GetInt32());
    }

    [Fact]
    public async Task Import_reads_indexes_and_finds_fields_of_text_and_scanned_pdfs()
    {
        // Checks the text PDF and the scan the same way; only the expected `isScanned` flag
        // differs. `WaitCompletedAsync` returns at once here because the fixture has already
        // waited.
        foreach (var (id, scanned) in new[] { (service.TextId, false), (ServiceFixture.ScanId, true) })
        {
            var progress = await service.WaitCompletedAsync(id);
            Assert.Equal("Completed", Str(progress, "status"));
            Assert.Equal(100, progress.GetProperty("progressPercent").GetDouble());
            var doc = await Client.GetFromJsonAsync<JsonElement>($"/api/documents/{id}");
            Assert.Equal(scanned, doc.GetProperty("isScanned").GetBoolean());
            Assert.True(doc.GetProperty("isIndexed").GetBoolean());
            Assert.Equal(1, doc.GetProperty("pageCount").GetInt32());
            // More than five words, because the text invoice's four lines and the scan's three
            // lines each hold several words.
            Assert.True(Count("page_words", id) > 5);
            // One full-text row per page, matching the single page checked just above.
            Assert.Equal(1, Count("fts_pages", id));
        }

        // The type filter is matched without regard to case: `amount`, `Iban` and `Date` all work.
        // The amount "1 234,56" is normalised by dropping the space and turning the comma into a
        // dot, giving 1234.56.
        var amounts = await Client.GetFromJsonAsync<JsonElement[]>($"/api/search/fields?docId={service.TextId}&page=1&type=amount");
        Assert.Equal("1234.56", Str(Assert.Single(amounts!), "normalizedValue"));
        // The IBAN's value loses its spaces: "FR76 3000 ..." becomes one unbroken string.
        var ibans = await Client.GetFromJsonAsync<JsonElement[]>($"/api/search/fields?docId={service.TextId}&page=1&type=Iban");
        Assert.Equal("FR7630006000011234567890189", Str(Assert.Single(ibans!), "normalizedValue"));
        // Fields of the scan can only come from OCR of the page image; the date keeps its printed
        // dd/MM/yyyy form.
        var dates = await Client.GetFromJsonAsync<JsonElement[]>($"/api/search/fields?docId={ServiceFixture.ScanId}&page=1&type=Date");
        Assert.Equal("26/03/2024", Str(Assert.Single(dates!), "normalizedValue"));
        var invoices = await Client.GetFromJsonAsync<JsonElement[]>($"/api/search/fields?docId={ServiceFixture.ScanId}&page=1&type=InvoiceNumber");
        Assert.Equal("FA-2024-002", Str(Assert.Single(invoices!), "normalizedValue"));

        // A re-import under the same id, as the add-in does for an embedded PDF, replaces the
        // page's fields instead of adding them again.
        var fields = Count("extracted_fields", ServiceFixture.ScanId);
        // "345" matches the scan's "2 345,67" as an Amount field. Counting hits before and after
        // the re-import shows whether that field was stored twice.
        var search = "/api/search?q=345&fieldType=Amount";
        Assert.Equal(1, (await Client.GetFromJsonAsync<JsonElement>(search)).GetProperty("totalMatches").GetInt32());
        await service.ImportAsync(ServiceFixture.ScannedPdf, "scan.pdf", ServiceFixture.ScanId);
        Assert.Equal("Completed", Str(await service.WaitCompletedAsync(ServiceFixture.ScanId), "status"));
        Assert.Equal(fields, Count("extracted_fields", ServiceFixture.ScanId));
        Assert.Equal(1, (await Client.GetFromJsonAsync<JsonElement>(search)).GetProperty("totalMatches").GetInt32());
    }

    [Fact]
    public async Task Import_rejects_what_is_not_a_pdf_upload()
    {
        // Three bad uploads: a JSON body, a multipart form without a `file` part, and a file that
        // is neither named nor shaped like a PDF.
        var json = await Client.PostAsync("/api/documents/import", JsonContent.Create(new { file = "x" }));
        var noFile = await Client.PostAsync("/api/documents/import", new MultipartFormDataContent { { new StringContent("x"), "other" } });
        var notPdf = await Client.PostAsync("/api/documents/import", new MultipartFormDataContent { { new ByteArrayContent([1, 2, 3]), "file", "notes.txt" } });

        Assert.Equal(HttpStatusCode.BadRequest, json.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, noFile.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, notPdf.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("/api/documents/unknown/progress")).StatusCode);
    }

    [Fact]
    public async Task Documents_are_listed_read_and_downloaded()
    {
        var list = await Client.GetFromJsonAsync<JsonElement[]>("/api/documents");
        var scan = await Client.GetFromJsonAsync<JsonElement>($"/api/documents/{ServiceFixture.ScanId}");
        var bytes = await Client.GetByteArrayAsync($"/api/documents/{service.TextId}/download");

        Assert.Contains(list!, d => Str(d, "id") == service.TextId);
        Assert.Equal("scan.pdf", Str(scan, "fileName"));
        Assert.True(File.Exists(Str(scan, "storedPath")));
        Assert.Equal(ServiceFixture.TextPdf, bytes);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("/api/documents/unknown")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("/api/documents/unknown/download")).StatusCode);
    }

    [Fact]
    public async Task Page_render_is_a_jpeg_and_zone_image_a_png_of_the_zone_with_its_margin()
    {
        // At 72 dpi one pixel is one point, so the A4 page's 595 pt width gives about 595 px.
        var page = await Client.GetByteArrayAsync($"/api/documents/{service.TextId}/pages/1/render?dpi=72");
        // The zone is given as fractions of the page. The margin is a fraction of the zone's own
        // size, added on each side.
        var zone = await Client.GetByteArrayAsync($"/api/documents/{service.TextId}/pages/1/zone-image?x=0.1&y=0.2&w=0.4&h=0.1&margin=0.5&dpi=100");

        using var jpeg = SKCodec.Create(new MemoryStream(page));
        Assert.Equal(SKEncodedImageFormat.Jpeg, jpeg.EncodedFormat);
        Assert.InRange(jpeg.Info.Width, 594, 596);
        using var png = SKCodec.Create(new MemoryStream(zone));
        Assert.Equal(SKEncodedImageFormat.Png, png.EncodedFormat);
        // 0.4 wide with half its width on each side: 0.8 of a 827 px page.
        Assert.InRange(png.Info.Width, 659, 663);
        // The same rule applies vertically: 0.1 tall plus 0.05 above and below is 0.2 of a 1169 px
        // page, about 234 px.
        Assert.InRange(png.Info.Height, 231, 235);
    }

    /// <summary>
    /// `zone` is a ready-made query fragment (`x`, `y`, `w`, `h` as page fractions).
    /// </summary>
    private async Task<JsonElement> ExtractText(string id, string zone, string profile) =>
        await Client.GetFromJsonAsync<JsonElement>($"/api/documents/{id}/pages/1/extract-text?{zone}&profile={profile}");

    [Fact]
    public async Task Extract_text_reads_cached_words_or_ocr_and_normalises_per_profile()
    {
        // Worked sizes: `total` spans y 0.22 to 0.242 of 842 pt, about 185 to 204 pt, around the
        // line drawn at 200 pt. `dateLine` covers about 88 to 107 pt, around 100 pt. `invoice`
        // narrows x to about 113 to 184 pt, the middle of that same line.
        const string total = "x=0.1&y=0.22&w=0.5&h=0.022", dateLine = "x=0.1&y=0.105&w=0.6&h=0.022", invoice = "x=0.19&y=0.105&w=0.12&h=0.022";

        var text = await ExtractText(service.TextId, total, "text");
        // The `text` profile returns the cached words unchanged, so `normalized` is false. The
        // words were stored at import, so the method is `cache`.
        Assert.Equal(("Total TTC 1 234,56 EUR", "cache", false), (Str(text, "text"), Str(text, "method"), text.GetProperty("normalized").GetBoolean()));
        Assert.Equal("1234.56", Str(await ExtractText(service.TextId, total, "number"), "text"));
        // The `calcul` profile keeps the French form "1 234,56", unlike `number`. The narrower
        // zone, about 119 to 184 pt across, takes only the figure.
        Assert.Equal("1 234,56", Str(await ExtractText(service.TextId, "x=0.2&y=0.22&w=0.11&h=0.022", "calcul"), "text"));
        // The `date` and `invoice` profiles pull just their value out of the whole line.
        Assert.Equal("25/03/2024", Str(await ExtractText(service.TextId, dateLine, "date"), "text"));
        Assert.Equal("FA-2024-001", Str(await ExtractText(service.TextId, invoice, "invoice"), "text"));

        // The scan's words come from the OCR of the import.
        var scanned = await ExtractText(ServiceFixture.ScanId, total, "number");
        Assert.Equal(("2345.67", "cache"), (Str(scanned, "text"), Str(scanned, "method")));
        // A zone whose cached words hold no digit is read again by OCR.
        var label = await ExtractText(ServiceFixture.ScanId, "x=0.1&y=0.135&w=0.4&h=0.03", "date");
        Assert.Equal("ocr", Str(label, "method"));
        // An unknown document gives 404 even without a `profile` parameter.
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"/api/documents/unknown/pages/1/extract-text?{total}")).StatusCode);
    }

    [Fact]
    public async Task Extract_table_gives_a_grid_and_its_column_boundaries()
    {
        // A scanned table with columns at 30, 150 and 480 pt and four rows from 100 to 190 pt; the
        // first row is a header.
        var pdf = TestPdfs.ScannedPdf(
            (30, 100, "Date op"), (150, 100, "Libelle de l ecriture comptable"), (480, 100, "Montant TTC"),
            (30, 130, "Lun 1 fev"), (150, 130, "Loyer des bureaux du siege social"), (480, 130, "450,00"),
            (30, 160, "Mer 3 fev"), (150, 160, "Vente de marchandises au client"), (480, 160, "1 200,00"),
            (30, 190, "Ven 5 fev"), (150, 190, "Achat de fournitures de bureau"), (480, 190, "75,30"));
        var id = Str(await service.ImportAsync(pdf, "table.pdf"), "id");
        await service.WaitCompletedAsync(id);
        // y 0.09 to 0.24 of 842 pt is about 76 to 202 pt, which covers all four rows.
        const string zone = "x=0.03&y=0.09&w=0.95&h=0.15";

        var table = await Client.GetFromJsonAsync<JsonElement>($"/api/documents/{id}/pages/1/extract-table?{zone}");
        // `cols` gives explicit column boundaries as fractions of the zone; two values give two
        // columns.
        var custom = await Client.GetFromJsonAsync<JsonElement>($"/api/documents/{id}/pages/1/extract-table?{zone}&cols=0,0.55");

        Assert.Equal(4, table.GetProperty("rows").GetInt32());
        Assert.Equal(3, table.GetProperty("cols").GetInt32());
        // One boundary per column: three columns detected, three boundaries returned.
        Assert.Equal(3, table.GetProperty("columnBoundaries").GetArrayLength());
        var grid = table.GetProperty("grid");
        // Row 0 is the header. Amount cells are normalised, "450,00" to 450.00 and "1 200,00" to
        // 1200.00.
        Assert.Equal("450.00", grid[1][2].GetString());
        Assert.Equal("1200.00", grid[2][2].GetString());
        Assert.Equal(2, custom.GetProperty("cols").GetInt32());
        Assert.Equal(0.55, custom.GetProperty("columnBoundaries")[1].GetDouble());
    }

    [Fact]
    public async Task Embed_ready_keeps_a_small_text_pdf_as_is_and_says_why()
    {
        // The decision is reported in response headers, and the body is the PDF to embed.
        var response = await Client.GetAsync($"/api/documents/{service.TextId}/embed-ready");

        Assert.Equal("false", response.Headers.GetValues("X-Nortadex-Optimized").Single());
        Assert.Equal("NativePdf", response.Headers.GetValues("X-Nortadex-Classification").Single());
        Assert.StartsWith("non-scanne", response.Headers.GetValues("X-Nortadex-Reason").Single());
        // With `Optimized` false, the bytes served are exactly the bytes imported.
        Assert.Equal(ServiceFixture.TextPdf, await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task Delete_removes_the_file_and_every_dependent_row()
    {
        // A separate copy is deleted so the shared text document survives for the other tests.
        var id = Str(await service.ImportAsync(ServiceFixture.TextPdf, "copie.pdf"), "id");
        await service.WaitCompletedAsync(id);
        var stored = Str(await Client.GetFromJsonAsync<JsonElement>($"/api/documents/{id}"), "storedPath");
        // The `wb-del` workbook keeps this link out of the `wb` counts in the links test. The link
        // exists only to leave a `cell_links` row for the delete to remove.
        await Client.PostAsJsonAsync("/api/links", new { WorkbookId = "wb-del", SheetName = "S", CellAddress = "A1", DocumentId = id });

        var response = await Client.DeleteAsync($"/api/documents/{id}");

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.False(File.Exists(stored));
        foreach (var table in new[] { "cell_links", "extracted_fields", "fts_pages", "page_words" })
            Assert.Equal(0, Count(table, id));
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"/api/documents/{id}")).StatusCode);
        // A second delete of the same id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Client.DeleteAsync($"/api/documents/{id}")).StatusCode);
    }

    [Fact]
    public async Task Links_are_created_listed_read_by_cell_and_deleted()
    {
        // A blank `Id` is accepted and the response carries a generated GUID. The sheet name
        // contains a space, which is escaped as %20 in the URLs below.
        var created = await Client.PostAsJsonAsync("/api/links", new { Id = " ", WorkbookId = "wb", SheetName = "Feuil 1", CellAddress = "B2", DocumentId = service.TextId, PageNumber = 1, FieldType = "Amount" });
        // A link without a document, or without a cell address, is refused with 400.
        var noDoc = await Client.PostAsJsonAsync("/api/links", new { WorkbookId = "wb", CellAddress = "B3" });
        var noCell = await Client.PostAsJsonAsync("/api/links", new { WorkbookId = "wb", DocumentId = service.TextId });

        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, noDoc.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, noCell.StatusCode);
        var link = await created.Content.ReadFromJsonAsync<JsonElement>();
        var id = Str(link, "id");
        Assert.True(Guid.TryParse(id, out _));
        // `Single` holds only as long as no other test creates links under workbook `wb`.
        Assert.Single((await Client.GetFromJsonAsync<JsonElement[]>("/api/links/wb"))!);
        var byCell = await Client.GetFromJsonAsync<JsonElement>("/api/links/cell/wb/Feuil%201/B2");
        Assert.Equal(id, Str(byCell, "id"));
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("/api/links/cell/wb/Feuil%201/Z9")).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await Client.DeleteAsync($"/api/links/{id}")).StatusCode);
        Assert.Empty((await Client.GetFromJsonAsync<JsonElement[]>("/api/links/wb"))!);
    }

    [Fact]
    public async Task Search_finds_text_across_documents_and_filters_by_field_type()
    {
        var facture = await Client.GetFromJsonAsync<JsonElement>("/api/search?q=facture");
        // Searching the upper-case, unaccented "RELEVE bancaire" still ranks the scan's "Relevé
        // bancaire" first.
        var accent = await Client.GetFromJsonAsync<JsonElement>("/api/search?q=RELEVE%20bancaire");
        // The same amount query matches only the text invoice as an Amount and finds nothing when
        // filtered as a Date.
        var amount = await Client.GetFromJsonAsync<JsonElement>("/api/search?q=1%20234,56&fieldType=amount");
        var asDate = await Client.GetFromJsonAsync<JsonElement>("/api/search?q=1%20234,56&fieldType=Date");

        var ids = facture.GetProperty("results").EnumerateArray().Select(r => Str(r, "documentId")).ToList();
        Assert.Contains(service.TextId, ids);
        Assert.Contains(ServiceFixture.ScanId, ids);
        Assert.Equal(ServiceFixture.ScanId, Str(accent.GetProperty("results")[0], "documentId"));
        Assert.Equal(service.TextId, Str(Assert.Single(amount.GetProperty("results").EnumerateArray()), "documentId"));
        Assert.Equal(0, asDate.GetProperty("totalMatches").GetInt32());
        // A blank query and an unknown field type are both refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.GetAsync("/api/search?q=%20")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.GetAsync($"/api/search/fields?docId={service.TextId}&page=1&type=bogus")).StatusCode);
    }
}
