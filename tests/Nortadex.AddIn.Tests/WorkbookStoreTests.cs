/*
 * Checks that cell links and embedded PDFs survive when stored in a TestWorkbook's custom XML
 * parts. The link tests read and write through a new WorkbookLinkStore on every access, so each
 * assertion sees only what earlier calls wrote into `_wb`'s parts. WorkbookPdfStore is used
 * through static calls that take the workbook each time.
 */
using System.Linq;
using Nortadex.AddIn.Vsto.Services;
using Xunit;

namespace Nortadex.AddIn.Tests
{
    public class WorkbookLinkStoreTests
    {
        private readonly TestWorkbook _wb = new TestWorkbook();
        /// <summary>
        /// A new store on each access, so these tests pass only if every change is written to the
        /// workbook's XML parts and read back from them.
        /// </summary>
        private WorkbookLinkStore Store => new WorkbookLinkStore(_wb);

        /// <summary>
        /// Id is sheet plus cell, for example "Feuil1$B$2". PageNumber is always 2, which the
        /// round-trip test checks at the end.
        /// </summary>
        private static CellLinkDto Link(string sheet, string cell, string doc, string value = "1") => new CellLinkDto
        {
            Id = sheet + cell, SheetName = sheet, CellAddress = cell, DocumentId = doc,
            DocumentName = doc + ".pdf", PageNumber = 2, CellValue = value, FieldType = "ZoneText",
        };

        [Fact]
        public void Links_are_saved_replaced_per_cell_and_removed_in_one_xml_part()
        {
            Store.SaveLink(Link("Feuil1", "$B$2", "d1", "10"));
            // A second save for the same sheet and cell replaces the first rather than adding to
            // it. That is why the value read back is "20" and only two links exist after three
            // saves.
            Store.SaveLink(Link("Feuil1", "$B$2", "d1", "20"));
            Store.SaveLink(Link("Feuil1", "$C$3", "d2"));

            Assert.Equal("20", Store.GetLink("Feuil1", "$B$2").CellValue);
            Assert.Equal(2, Store.GetAllLinks().Length);
            // All links share a single custom XML part, not one part per link.
            Assert.Single(_wb.Parts.Items);
            // The cell address is matched by exact case, so "$b$2" finds nothing.
            Assert.Null(Store.GetLink("Feuil1", "$b$2"));

            Store.RemoveLink("Feuil1", "$B$2");

            Assert.Null(Store.GetLink("Feuil1", "$B$2"));
            Assert.NotNull(Store.GetLink("Feuil1", "$C$3"));
        }

        [Fact]
        public void Sheet_names_with_apostrophes_and_quotes_are_found()
        {
            // These sheet names contain apostrophes, double quotes or both. Each name is also
            // stored as the cell value, so every lookup can be checked against its own record.
            foreach (var sheet in new[] { "Bilan d'ouverture", "Le \"grand\" livre", "L'\"audit\"" })
                Store.SaveLink(Link(sheet, "$A$1", "d1", sheet));

            foreach (var sheet in new[] { "Bilan d'ouverture", "Le \"grand\" livre", "L'\"audit\"" })
                Assert.Equal(sheet, Store.GetLink(sheet, "$A$1").CellValue);
        }

        [Fact]
        public void Links_of_a_document_are_listed_and_removed_together()
        {
            Store.SaveLink(Link("S", "$A$1", "d1"));
            Store.SaveLink(Link("T", "$A$2", "d1"));
            Store.SaveLink(Link("S", "$A$3", "d2"));

            Assert.Equal(new[] { "$A$1", "$A$2" }, Store.GetLinksForDocument("d1").Select(l => l.CellAddress).OrderBy(a => a));
            // The return value is the number of links removed: 2 here, and 0 for a document id
            // with no links.
            Assert.Equal(2, Store.RemoveLinksForDocument("d1"));
            Assert.Empty(Store.GetLinksForDocument("d1"));
            Assert.Equal(0, Store.RemoveLinksForDocument("absent"));
            Assert.Single(Store.GetAllLinks());
        }

        [Fact]
        public void Zone_review_status_and_column_boundaries_survive_the_round_trip()
        {
            var link = Link("S", "$D$4", "d1");
            link.ZoneX = 0.125; link.ZoneY = 0.5; link.ZoneW = 0.25; link.ZoneH = 0.0625;
            link.ReviewStatus = "Verified";
            // 0.333333 must come back exactly, so the boundaries are written with at least six
            // decimals.
            link.ColBoundaries = new[] { 0.0, 0.333333, 0.75 };
            Store.SaveLink(link);

            var back = Store.GetLink("S", "$D$4");

            Assert.Equal((0.125, 0.5, 0.25, 0.0625), (back.ZoneX, back.ZoneY, back.ZoneW, back.ZoneH));
            Assert.Equal("Verified", back.ReviewStatus);
            Assert.Equal(new[] { 0.0, 0.333333, 0.75 }, back.ColBoundaries);
            Assert.Equal(2, back.PageNumber);
        }
    }

    public class WorkbookPdfStoreTests
    {
        [Fact]
        public void Pdfs_are_embedded_read_back_listed_and_removed()
        {
            var wb = new TestWorkbook();
            // 5000 bytes whose values wrap modulo 256, so the content is not a short or uniform
            // run.
            var bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();

            // The file name holds a double quote and an ampersand, both of which must be escaped
            // in XML.
            Assert.True(WorkbookPdfStore.EmbedPdf(wb, "doc-1", "Relevé \"mars\" & co.pdf", bytes));
            Assert.True(WorkbookPdfStore.EmbedPdf(wb, "doc-2", "b.pdf", new byte[] { 1, 2, 3 }));
            // Embedding doc-1 a second time still succeeds, and the list further down shows doc-1
            // only once.
            Assert.True(WorkbookPdfStore.EmbedPdf(wb, "doc-1", "Relevé \"mars\" & co.pdf", bytes));

            Assert.True(WorkbookPdfStore.IsEmbedded(wb, "doc-1"));
            Assert.False(WorkbookPdfStore.IsEmbedded(wb, "doc-3"));
            Assert.Equal(bytes, WorkbookPdfStore.ExtractPdfBytes(wb, "doc-1"));
            Assert.Null(WorkbookPdfStore.ExtractPdfBytes(wb, "doc-3"));
            Assert.Equal(new[] { ("doc-1", "Relevé \"mars\" & co.pdf"), ("doc-2", "b.pdf") },
                WorkbookPdfStore.GetEmbeddedDocs(wb).OrderBy(d => d.docId));

            WorkbookPdfStore.RemovePdf(wb, "doc-1");

            Assert.False(WorkbookPdfStore.IsEmbedded(wb, "doc-1"));
            Assert.Single(WorkbookPdfStore.GetEmbeddedDocs(wb));
        }
    }
}
