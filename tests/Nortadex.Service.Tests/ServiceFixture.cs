using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Nortadex.Tests;

namespace Nortadex.Service.Tests;

/// <summary>
/// The service in a test host, on a temp data folder with Debian's tessdata, holding a text PDF
/// and a scanned PDF imported once for all tests.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public const string ScanId = "0b9c2f4e-5a61-4d0e-9a3c-7f1e2d3c4b5a";

    public string DataFolder { get; } = TestPdfs.TempFolder();
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;
    public string TextId { get; private set; } = "";

    /// <summary>An invoice as text: lines at 100, 130, 200 and 230 pt from the top of an A4 page.</summary>
    public static readonly byte[] TextPdf = TestPdfs.TextPdf(
        (72, 100, "Facture FA-2024-001 du 25/03/2024"),
        (72, 130, "Fournisseur Eaux de Paris"),
        (72, 200, "Total TTC 1 234,56 EUR"),
        (72, 230, "IBAN FR76 3000 6000 0112 3456 7890 189"));

    /// <summary>The same kind of invoice as a page image only.</summary>
    public static readonly byte[] ScannedPdf = TestPdfs.ScannedPdf(
        (72, 100, "Facture FA-2024-002 du 26/03/2024"),
        (72, 130, "Relevé bancaire"),
        (72, 200, "Total TTC 2 345,67 EUR"));

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("Nortadex__DataFolder", DataFolder);
        Environment.SetEnvironmentVariable("Nortadex__TessDataFolder", TestPdfs.TessData);
        Factory = new WebApplicationFactory<Program>();
        Client = Factory.CreateClient();

        TextId = (await ImportAsync(TextPdf, "facture.pdf")).GetProperty("id").GetString()!;
        await ImportAsync(ScannedPdf, "scan.pdf", ScanId);
        await WaitCompletedAsync(TextId);
        await WaitCompletedAsync(ScanId);
    }

    public async Task<JsonElement> ImportAsync(byte[] pdf, string name, string? targetDocId = null)
    {
        using var content = new MultipartFormDataContent { { new ByteArrayContent(pdf), "file", name } };
        if (targetDocId != null) content.Add(new StringContent(targetDocId), "targetDocId");
        var response = await Client.PostAsync("/api/documents/import", content);
        Assert.Equal(System.Net.HttpStatusCode.Accepted, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>Polls the progress as the add-in does, until Completed or Failed.</summary>
    public async Task<JsonElement> WaitCompletedAsync(string id)
    {
        for (var i = 0; i < 600; i++)
        {
            var progress = await Client.GetFromJsonAsync<JsonElement>($"/api/documents/{id}/progress");
            var status = progress.GetProperty("status").GetString();
            if (status is "Completed" or "Failed") return progress;
            await Task.Delay(100);
        }
        throw new TimeoutException("import " + id);
    }

    public async Task DisposeAsync()
    {
        Client.Dispose();
        await Factory.DisposeAsync();
    }
}

[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>;
