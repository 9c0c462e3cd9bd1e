using System;
using System.Collections.Generic;
using System.Xml;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace Nortadex.AddIn.Vsto.Services
{
    /// <summary>
    /// Store PDF embarqué dans la CustomXmlPart du classeur Excel.
    /// Structure XML :
    /// <NortadexPdf xmlns="http://nortadex/pdf/v1" docId="..." name="...">
    ///   <Data>Base64…</Data>
    /// </NortadexPdf>
    /// </summary>
    public static class WorkbookPdfStore
    {
        private const string PdfNamespace = "http://nortadex/pdf/v1";

        /// <summary>Embarque un PDF dans la CustomXmlPart du classeur.</summary>
        public static bool EmbedPdf(Excel.Workbook wb, string docId, string name, byte[] pdfBytes)
        {
            try
            {
                // Any existing PDF for this docId is deleted once the new part is written, so each
                // docId keeps at most one part and a failed write keeps the old one.
                var old = FindPdfPart(wb, docId);
                string b64 = Convert.ToBase64String(pdfBytes);
                // Single quotes are not escaped by XmlEscape, which is fine because every
                // attribute here uses double quotes.
                string xml = $"<NortadexPdf xmlns=\"{PdfNamespace}\" docId=\"{XmlEscape(docId)}\" name=\"{XmlEscape(name)}\"><Data>{b64}</Data></NortadexPdf>";
                wb.CustomXMLParts.Add(xml);
                old?.Delete();

                // Diag : vérifier que la part est bien re-lisible immédiatement
                var back = FindPdfPart(wb, docId);
                if (back == null)
                {
                    // The size is logged in whole kilobytes, so 1536 bytes shows as 1KB.
                    AddinLogger.Warn($"[EMBED] EmbedPdf: part introuvable après écriture | docId={docId} size={pdfBytes.Length / 1024}KB");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                AddinLogger.Warn($"[EMBED] EmbedPdf: exception | docId={docId} size={pdfBytes.Length / 1024}KB | {ex.Message}");
                return false;
            }
        }

        /// <summary>Extrait les bytes du PDF depuis la CustomXmlPart. Retourne null si absent.</summary>
        public static byte[]? ExtractPdfBytes(Excel.Workbook wb, string docId)
        {
            try
            {
                var part = FindPdfPart(wb, docId);
                if (part == null) return null;

                var doc = new XmlDocument();
                doc.LoadXml(part.XML);
                // Data is located with local-name(), so the namespace does not have to be
                // registered.
                var dataNode = doc.SelectSingleNode("//*[local-name()='Data']");
                if (dataNode == null) return null;

                return Convert.FromBase64String(dataNode.InnerText);
            }
            catch { return null; }
        }

        /// <summary>Supprime le PDF embarqué du classeur.</summary>
        public static void RemovePdf(Excel.Workbook wb, string docId)
        {
            try { FindPdfPart(wb, docId)?.Delete(); }
            catch { }
        }

        /// <summary>Retourne true si le document a un PDF embarqué dans ce classeur.</summary>
        public static bool IsEmbedded(Excel.Workbook wb, string docId)
        {
            try { return FindPdfPart(wb, docId) != null; }
            catch { return false; }
        }

        /// <summary>Liste les documents embarqués (docId, name).</summary>
        public static List<(string docId, string name)> GetEmbeddedDocs(Excel.Workbook wb)
        {
            var result = new List<(string, string)>();
            try
            {
                foreach (Office.CustomXMLPart part in wb.CustomXMLParts)
                {
                    try
                    {
                        if (part.NamespaceURI != PdfNamespace) continue;
                        var doc = new XmlDocument();
                        doc.LoadXml(part.XML);
                        var root  = doc.DocumentElement;
                        var docId = root?.GetAttribute("docId");
                        var name  = root?.GetAttribute("name");
                        if (!string.IsNullOrEmpty(docId))
                            result.Add((docId, name ?? docId));
                    }
                    catch { }
                }
            }
            catch { }
            return result;
        }

        private static Office.CustomXMLPart? FindPdfPart(Excel.Workbook wb, string docId)
        {
            // Every PDF part is fully parsed, base64 payload included, just to compare docId, so
            // the cost grows with the size of the embedded PDFs.
            foreach (Office.CustomXMLPart part in wb.CustomXMLParts)
            {
                try
                {
                    if (part.NamespaceURI != PdfNamespace) continue;
                    var doc = new XmlDocument();
                    doc.LoadXml(part.XML);
                    if (doc.DocumentElement?.GetAttribute("docId") == docId)
                        return part;
                }
                catch { }
            }
            return null;
        }

        private static string XmlEscape(string s) =>
            s?.Replace("&", "&amp;")
              .Replace("\"", "&quot;")
              .Replace("<", "&lt;")
              .Replace(">", "&gt;") ?? "";
    }
}
