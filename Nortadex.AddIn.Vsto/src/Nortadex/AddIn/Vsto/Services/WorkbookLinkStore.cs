/*
 * Stores links between worksheet cells and document regions as Link elements inside one custom XML
 * part of the workbook, found by its namespace. Each public operation locates that part afresh and
 * parses it into an XmlDocument. Writes then delete the old part and add a new one holding the
 * whole serialized document. A link is keyed by exact sheet name and cell address, and SaveLink
 * replaces any earlier link for that key. Public methods catch their exceptions and return null,
 * empty, zero or nothing instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace Nortadex.AddIn.Vsto.Services
{
    /// <summary>
    /// Persiste et lit les CellLinks dans une CustomXmlPart liée au classeur.
    /// Survit à la fermeture de taskpane.
    /// Usage : new WorkbookLinkStore(workbook).GetLink("Sheet1", "B12")
    /// </summary>
    public class WorkbookLinkStore
    {
        /// <summary>
        /// FindXmlPart matches parts by this exact URI, and the XPath queries bind it to the prefix
        /// a.
        /// </summary>
        private const string XmlNamespace = "http://nortadex/links/v1";
        private const string RootElement  = "NortadexLinks";

        /// <summary>
        /// Only the workbook reference is kept and the part is looked up on every call, so separate
        /// store instances on one workbook see each other's writes.
        /// </summary>
        private readonly Excel.Workbook _workbook;

        public WorkbookLinkStore(Excel.Workbook workbook)
        {
            _workbook = workbook;
        }

        // ── GET ───────────────────────────────────────────────────────────────

        public CellLinkDto? GetLink(string sheetName, string cellAddress)
        {
            try
            {
                // Returns null when the part is missing, no Link matches, or reading fails, so
                // callers cannot tell these cases apart.
                var part = FindXmlPart();
                if (part == null) return null;

                var doc = LoadXml(part);
                var node = FindNode(doc, sheetName, cellAddress);
                if (node == null) return null;

                // The caller's sheet and cell are passed through instead of being read back; they
                // equal the stored attributes because the XPath match is exact.
                return NodeToDto(node, sheetName, cellAddress);
            }
            catch { return null; }
        }

        // ── SAVE ──────────────────────────────────────────────────────────────

        public void SaveLink(CellLinkDto link)
        {
            try
            {
                var part = FindXmlPart();
                // When no part exists yet, a fresh NortadexLinks root is created, so
                // DocumentElement is never null when the new Link is appended below.
                var doc  = part != null ? LoadXml(part) : CreateEmptyDoc();

                // Retirer l'ancien nœud (insensible aux apostrophes dans les noms de feuille)
                var existing = FindNode(doc, link.SheetName, link.CellAddress);
                // FindNode returns only the first match, and removing it before adding keeps at
                // most one Link per sheet and cell.
                if (existing != null)
                    existing.ParentNode!.RemoveChild(existing);

                // Construire le nouveau nœud
                var el = doc.CreateElement("Link", XmlNamespace);
                el.SetAttribute("id",           link.Id ?? "");
                el.SetAttribute("sheet",        link.SheetName ?? "");
                el.SetAttribute("cell",         link.CellAddress ?? "");
                el.SetAttribute("documentId",   link.DocumentId ?? "");
                el.SetAttribute("documentName", link.DocumentName ?? "");
                el.SetAttribute("page",         link.PageNumber.ToString());
                el.SetAttribute("cellValue",    link.CellValue ?? "");
                el.SetAttribute("fieldType",    link.FieldType ?? "");
                // Zone values use the invariant culture, so a decimal point rather than a locale
                // comma is stored and AttrD parses it back on any machine.
                el.SetAttribute("zoneX",        link.ZoneX.ToString(CultureInfo.InvariantCulture));
                el.SetAttribute("zoneY",        link.ZoneY.ToString(CultureInfo.InvariantCulture));
                el.SetAttribute("zoneW",        link.ZoneW.ToString(CultureInfo.InvariantCulture));
                el.SetAttribute("zoneH",        link.ZoneH.ToString(CultureInfo.InvariantCulture));
                el.SetAttribute("reviewStatus", link.ReviewStatus ?? "");
                // Boundaries are written comma-separated with six decimals, e.g. [0.1, 0.25]
                // becomes "0.100000,0.250000". A null or empty array is stored as an empty string,
                // which ParseBoundaries reads back as null.
                el.SetAttribute("colBoundaries",
                    link.ColBoundaries != null && link.ColBoundaries.Length > 0
                        ? string.Join(",", Array.ConvertAll(link.ColBoundaries, v => v.ToString("F6", CultureInfo.InvariantCulture)))
                        : "");

                doc.DocumentElement!.AppendChild(el);

                // Supprimer l'ancienne part puis écrire la nouvelle
                // (CustomXMLPart.XML est read-only en VSTO)
                if (part != null) part.Delete();
                // The old part is deleted before the new one is added, so FindXmlPart keeps
                // finding a single part for this namespace.
                _workbook.CustomXMLParts.Add(doc.OuterXml);
            }
            catch { }
        }

        // ── REMOVE ────────────────────────────────────────────────────────────

        public void RemoveLink(string sheetName, string cellAddress)
        {
            try
            {
                var part = FindXmlPart();
                if (part == null) return;

                var doc  = LoadXml(part);
                var node = FindNode(doc, sheetName, cellAddress);
                // When the part or the link is missing, nothing is rewritten, so removing an
                // absent link leaves the workbook untouched.
                if (node == null) return;

                node.ParentNode!.RemoveChild(node);
                part.Delete();
                _workbook.CustomXMLParts.Add(doc.OuterXml);
            }
            catch { }
        }

        // ── HELPERS ───────────────────────────────────────────────────────────

        private Office.CustomXMLPart? FindXmlPart()
        {
            // Returns the first part whose namespace matches. A part that throws while its
            // namespace is read is skipped instead of ending the search.
            foreach (Office.CustomXMLPart part in _workbook.CustomXMLParts)
            {
                try
                {
                    if (part.NamespaceURI == XmlNamespace)
                        return part;
                }
                catch { }
            }
            return null;
        }

        private XmlDocument LoadXml(Office.CustomXMLPart part)
        {
            var doc = new XmlDocument();
            doc.LoadXml(part.XML);
            return doc;
        }

        private XmlDocument CreateEmptyDoc()
        {
            var doc  = new XmlDocument();
            var el   = doc.CreateElement(RootElement, XmlNamespace);
            doc.AppendChild(el);
            return doc;
        }

        /// <summary>Cherche un nœud Link par sheet+cell. Insensible aux apostrophes dans les noms de feuille.</summary>
        private XmlNode? FindNode(XmlDocument doc, string sheetName, string cellAddress)
        {
            // Link elements are in the store's namespace, so the query needs a prefix bound to it;
            // an unprefixed Link name would match nothing.
            var nsMgr = new XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("a", XmlNamespace);

            // A null sheet or cell is searched as an empty string, which matches links that were
            // saved with a null name or address.
            var safeSheet = XPathLiteral(sheetName ?? "");
            var safeCell  = XPathLiteral(cellAddress ?? "");

            return doc.SelectSingleNode(
                $"//a:Link[@sheet={safeSheet} and @cell={safeCell}]", nsMgr);
        }

        /// <summary>Construit un littéral XPath valide, quelles que soient les apostrophes et guillemets.</summary>
        private static string XPathLiteral(string value)
        {
            // Chooses quoting the value cannot break: O'Brien is wrapped in double quotes, and a
            // value with both quote kinds such as a'b"c becomes concat('a',"'",'b"c').
            if (!value.Contains("'")) return "'" + value + "'";
            if (!value.Contains("\"")) return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>Retourne tous les liens du classeur sous forme de tableau.</summary>
        public CellLinkDto[] GetAllLinks()
        {
            try
            {
                var part = FindXmlPart();
                if (part == null) return new CellLinkDto[0];

                var doc   = LoadXml(part);
                var nsMgr = new XmlNamespaceManager(doc.NameTable);
                nsMgr.AddNamespace("a", XmlNamespace);

                // Each Link element is returned in document order, with sheet and cell read from
                // its own attributes; a missing attribute gives an empty string.
                var nodes = doc.SelectNodes("//a:Link", nsMgr)!;
                var list  = new List<CellLinkDto>();
                foreach (XmlNode node in nodes)
                {
                    string Attr(string s) => node.Attributes?[s]?.Value ?? "";
                    list.Add(NodeToDto(node, Attr("sheet"), Attr("cell")));
                }
                return list.ToArray();
            }
            catch { return new CellLinkDto[0]; }
        }

        /// <summary>Supprime tous les CellLinks associés à un document (doc supprimé côté serveur).</summary>
        public int RemoveLinksForDocument(string documentId)
        {
            // A null or empty id removes nothing and returns 0 without touching the workbook.
            if (string.IsNullOrEmpty(documentId)) return 0;
            try
            {
                var part = FindXmlPart();
                if (part == null) return 0;

                var doc   = LoadXml(part);
                var nsMgr = new XmlNamespaceManager(doc.NameTable);
                nsMgr.AddNamespace("a", XmlNamespace);

                // SelectNodes is evaluated lazily, so the matches are copied into a list before the
                // loop; removing nodes inside the loop then does not skip matches.
                var nodes = new List<XmlNode>(doc.SelectNodes($"//a:Link[@documentId={XPathLiteral(documentId)}]", nsMgr)!.Cast<XmlNode>());
                int count = 0;
                foreach (XmlNode node in nodes)
                {
                    node.ParentNode!.RemoveChild(node);
                    count++;
                }

                // The part is rewritten only when at least one link was removed, so an id with no
                // links leaves the workbook unchanged.
                if (count > 0)
                {
                    part.Delete();
                    _workbook.CustomXMLParts.Add(doc.OuterXml);
                }
                return count;
            }
            catch { return 0; }
        }

        /// <summary>Retourne tous les CellLinks d'un document spécifique (toutes feuilles confondues).</summary>
        public CellLinkDto[] GetLinksForDocument(string documentId)
        {
            // Filters GetAllLinks by exact, case-sensitive id equality, so a read failure there
            // also yields an empty array here.
            if (string.IsNullOrEmpty(documentId)) return new CellLinkDto[0];
            var all  = GetAllLinks();
            var list = new List<CellLinkDto>();
            foreach (var l in all)
                if (l.DocumentId == documentId) list.Add(l);
            return list.ToArray();
        }

        private static CellLinkDto NodeToDto(XmlNode node, string sheetName, string cellAddress)
        {
            string Attr(string name) => node.Attributes?[name]?.Value ?? "";
            // Missing or unparsable numbers fall back to defaults: zone values to 0 and page to 1,
            // so a Link with no page attribute reads as page 1.
            double AttrD(string name) => double.TryParse(Attr(name), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;

            return new CellLinkDto
            {
                Id          = Attr("id"),
                SheetName   = sheetName,
                CellAddress = cellAddress,
                DocumentId  = Attr("documentId"),
                DocumentName = Attr("documentName"),
                PageNumber  = int.TryParse(Attr("page"), out var pg) ? pg : 1,
                CellValue   = Attr("cellValue"),
                FieldType   = Attr("fieldType"),
                ZoneX       = AttrD("zoneX"),
                ZoneY       = AttrD("zoneY"),
                ZoneW       = AttrD("zoneW"),
                ZoneH       = AttrD("zoneH"),
                ReviewStatus   = Attr("reviewStatus"),
                ColBoundaries  = ParseBoundaries(Attr("colBoundaries")),
            };
        }

        /// <summary>
        /// Skips entries that do not parse and returns null when none remain, e.g. "0.1,x,0.3"
        /// gives [0.1, 0.3] and "x" gives null.
        /// </summary>
        private static double[]? ParseBoundaries(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var parts = s.Split(',');
            var list  = new List<double>();
            foreach (var p in parts)
                if (double.TryParse(p, NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
                    list.Add(v);
            return list.Count > 0 ? list.ToArray() : null;
        }
    }
}
