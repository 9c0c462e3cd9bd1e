using System;
using System.Linq;
using System.Threading.Tasks;
using Nortadex.AddIn.Vsto.Services;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Nortadex.AddIn.Tests
{
    /// <summary>
    /// The add-in's client against the real service, which test.sh starts on 127.0.0.1:5150 with a
    /// temp data folder.
    /// </summary>
    public class LocalApiClientTests
    {
        /// <summary>An invoice with a small ledger table, lines at y points from the top of an A4 page.</summary>
        private static byte[] InvoicePdf()
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            var page = builder.AddPage(PageSize.A4);
            void Text(double x, double y, string text) => page.AddText(text, 14, new PdfPoint(x, 842 - y), font);
            Text(72, 80, "Facture FA-2024-031 du 12/04/2024");
            Text(72, 110, "Total TTC 2 480,00 EUR");
            var rows = new[]
            {
                new[] { "Date op", "Libelle de l ecriture comptable", "Montant TTC" },
                new[] { "Lun 1 avr", "Loyer des bureaux du siege social", "450,00" },
                new[] { "Mer 3 avr", "Vente de marchandises au client", "1 200,00" },
                new[] { "Ven 5 avr", "Achat de fournitures de bureau", "75,30" },
            };
            for (int r = 0; r < rows.Length; r++)
            {
                Text(30, 200 + 30 * r, rows[r][0]);
                Text(150, 200 + 30 * r, rows[r][1]);
                Text(480, 200 + 30 * r, rows[r][2]);
            }
            return builder.Build();
        }

        [Fact]
        public async Task Import_read_link_search_and_delete_through_the_service()
        {
            using (var api = new LocalApiClient())
            {
                Assert.True(await api.IsServiceAliveAsync());
                var status = await api.GetStatusAsync();
                Assert.True(status.Healthy);
                Assert.Equal(0, status.PendingJobs);

                var imported = await api.ImportDocumentFromBytesAsync(InvoicePdf(), "facture.pdf");
                Assert.Equal("queued", imported.Status);
                var id = imported.Id;
                ImportProgressDto progress = null;
                for (int i = 0; i < 300 && progress?.Status != "Completed" && progress?.Status != "Failed"; i++)
                {
                    await Task.Delay(100);
                    progress = await api.GetImportProgressAsync(id);
                }
                Assert.Equal("Completed", progress.Status);
                Assert.Equal(100, progress.ProgressPercent);

                Assert.Contains(await api.GetDocumentsAsync(), d => d.Id == id && d.IsIndexed && d.PageCount == 1);
                var doc = await api.GetDocumentAsync(id);
                Assert.EndsWith(id + ".pdf", doc.StoredPath);
                Assert.Equal(InvoicePdf().Length, (await api.GetDocumentBytesAsync(id)).Length);

                Assert.Equal("2480.00", await api.ExtractTextFromRegionAsync(id, 1, 0.1, 0.115, 0.45, 0.022, "number"));
                Assert.Equal("12/04/2024", await api.ExtractTextFromRegionAsync(id, 1, 0.1, 0.08, 0.6, 0.022, "date"));

                var table = await api.ExtractTableFromRegionAsync(id, 1, 0.03, 0.215, 0.95, 0.15);
                Assert.Equal(4, table.RowCount);
                Assert.Equal(3, table.ColCount);
                Assert.Equal(3, table.ColBoundaries.Length);
                Assert.Equal("1200.00", table.Grid[2][2]);
                var custom = await api.ExtractTableFromRegionAsync(id, 1, 0.03, 0.215, 0.95, 0.15, new[] { 0.0, 0.5 });
                Assert.Equal(new[] { 0.0, 0.5 }, custom.ColBoundaries);

                var saved = await api.SaveCellLinkAsync(new CellLinkDto
                {
                    WorkbookId = "Classeur1.xlsx", SheetName = "Feuil'1", CellAddress = "$B$2", CellValue = "2480",
                    DocumentId = id, DocumentName = "facture.pdf", PageNumber = 1, FieldType = "ZoneNumber",
                });
                Assert.False(string.IsNullOrEmpty(saved.Id));
                var link = await api.GetCellLinkAsync("Classeur1.xlsx", "Feuil'1", "$B$2");
                Assert.Equal((saved.Id, "2480", "ZoneNumber"), (link.Id, link.CellValue, link.FieldType));
                Assert.Single(await api.GetWorkbookLinksAsync("Classeur1.xlsx"));

                var search = await api.SearchAsync("loyer des bureaux");
                Assert.Equal(id, search.Results.Single().DocumentId);
                Assert.True(search.SearchDurationMs > 0);
                Assert.Single((await api.SearchAsync("2 480,00", "Amount")).Results);
                Assert.Empty((await api.SearchAsync("2 480,00", "Date")).Results);

                Assert.True(await api.DeleteDocumentAsync(id));
                Assert.Null(await api.GetDocumentAsync(id));
                Assert.Empty(await api.GetWorkbookLinksAsync("Classeur1.xlsx"));
                Assert.False(await api.DeleteDocumentAsync(id));
            }
        }
    }
}
