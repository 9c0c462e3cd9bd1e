/*
 * Wraps the HTTP API of a document service on the local machine. It covers health checks, document
 * listing, import and download, page rendering, search, region text and table extraction, and
 * links between workbook cells and document pages. Two HttpClient instances share the base address
 * and client header: one with a 30 second timeout for ordinary calls, one without a timeout for
 * imports. Most methods catch failures and return null or false, usually after logging through
 * AddinLogger. The import, search, link-save and workbook-link methods let exceptions reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Nortadex.AddIn.Vsto.Services
{
    public class LocalApiClient : IDisposable
    {
        private readonly HttpClient _http;
        // Imports are bounded by their own five minute token, not by the 30 second Timeout of _http.
        private readonly HttpClient _importHttp;

        /// <summary>
        /// Loopback address and fixed port; every request path below is relative to it.
        /// </summary>
        public const string BaseUrl = "http://127.0.0.1:5150";

        public LocalApiClient()
        {
            // The 30 second Timeout covers every call on _http, including downloads and page
            // renders, unless a shorter token ends it first, such as the three seconds in
            // IsServiceAliveAsync.
            _http = new HttpClient
            {
                BaseAddress = new Uri(BaseUrl),
                Timeout = TimeSpan.FromSeconds(30)
            };
            // Both clients get the same header, so the service sees one identifier for imports and
            // ordinary calls.
            _http.DefaultRequestHeaders.Add("X-Client", "Nortadex-AddIn/1.0");
            _importHttp = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = Timeout.InfiniteTimeSpan };
            _importHttp.DefaultRequestHeaders.Add("X-Client", "Nortadex-AddIn/1.0");
        }

        /// <summary>
        /// True only for a 2xx reply within three seconds; a refused connection, a timeout or an
        /// error status all give false, and nothing is logged.
        /// </summary>
        public async Task<bool> IsServiceAliveAsync()
        {
            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                {
                    return (await _http.GetAsync("/health", cts.Token)).IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null on any failure without logging, unlike the document methods below.
        /// </summary>
        public async Task<ServiceStatus> GetStatusAsync()
        {
            try
            {
                string json = await _http.GetStringAsync("/api/status");
                return JsonConvert.DeserializeObject<ServiceStatus>(json);
            }
            catch
            {
                return null;
            }
        }

        public async Task<DocumentDto[]> GetDocumentsAsync()
        {
            try
            {
                string json = await _http.GetStringAsync("/api/documents");
                return JsonConvert.DeserializeObject<DocumentDto[]>(json);
            }
            catch (Exception ex)
            {
                AddinLogger.LogException("GetDocumentsAsync", ex);
                return null;
            }
        }

        /// <summary>
        /// Sends the same request as GetDocumentByIdAsync; only the label written to the log
        /// differs.
        /// </summary>
        public async Task<DocumentDto> GetDocumentAsync(string id)
        {
            try
            {
                string payload = await _http.GetStringAsync("/api/documents/" + id);
                return JsonConvert.DeserializeObject<DocumentDto>(payload);
            }
            catch (Exception ex)
            {
                AddinLogger.LogException("GetDocumentAsync(" + id + ")", ex);
                return null;
            }
        }

        /// <summary>
        /// Posts the bytes as a multipart "file" part under fileName, plus a "targetDocId" text
        /// part when a target id is given. A non-success status gives null. Network errors and the
        /// five minute cancellation, which surfaces as TaskCanceledException, propagate.
        /// </summary>
        public async Task<ImportResponseDto> ImportDocumentFromBytesAsync(byte[] pdfBytes, string fileName, string targetDocId = null)
        {
            using (MemoryStream stream = new MemoryStream(pdfBytes))
            using (MultipartFormDataContent content = new MultipartFormDataContent())
            using (StreamContent sc = new StreamContent(stream))
            {
                content.Add(sc, "file", fileName);
                if (!string.IsNullOrEmpty(targetDocId))
                    content.Add(new StringContent(targetDocId), "targetDocId");
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                {
                    HttpResponseMessage response = await _importHttp.PostAsync("/api/documents/import", content, cts.Token);
                    if (!response.IsSuccessStatusCode)
                        return null;
                    return JsonConvert.DeserializeObject<ImportResponseDto>(await response.Content.ReadAsStringAsync());
                }
            }
        }

        public async Task<DocumentDto> GetDocumentByIdAsync(string documentId)
        {
            try
            {
                string json = await _http.GetStringAsync("/api/documents/" + documentId);
                return JsonConvert.DeserializeObject<DocumentDto>(json);
            }
            catch (Exception ex)
            {
                AddinLogger.LogException("GetDocumentByIdAsync(" + documentId + ")", ex);
                return null;
            }
        }


        /// <summary>
        /// GetByteArrayAsync throws on a non-success status, so a missing document is logged and
        /// yields null.
        /// </summary>
        public async Task<byte[]> GetDocumentBytesAsync(string documentId)
        {
            try
            {
                return await _http.GetByteArrayAsync("/api/documents/" + documentId + "/download");
            }
            catch (Exception ex)
            {
                AddinLogger.LogException("GetDocumentBytesAsync(" + documentId + ")", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the rendered page body or null. Cancellation through ct returns null silently, a
        /// non-success status returns null unlogged, and other failures are logged only for page 1.
        /// </summary>
        public async Task<byte[]> GetPageImageAsync(string documentId, int page, int dpi = 96,
            CancellationToken ct = default)
        {
            try
            {
                // Example: document "abc", page 3 and the default dpi give
                // "/api/documents/abc/pages/3/render?dpi=96".
                string url = $"/api/documents/{documentId}/pages/{page}/render?dpi={dpi}";

                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
                using (HttpResponseMessage response = await _http.SendAsync(request, ct))
                {
                    if (!response.IsSuccessStatusCode)
                        return null;
                    return await response.Content.ReadAsByteArrayAsync();
                }
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                if (page == 1)
                    AddinLogger.LogException($"GetPageImageAsync({documentId}, p{page})", ex);
                return null;
            }
        }

        public async Task<ImportResponseDto> ImportDocumentAsync(string filePath)
        {
            // File.OpenRead throws for a missing or locked file before any request is made, and
            // that exception reaches the caller.
            using (FileStream stream = File.OpenRead(filePath))
            {
                // Only the file name, not its directory, is sent as the multipart file name.
                string fileName = Path.GetFileName(filePath);
                using (MultipartFormDataContent content = new MultipartFormDataContent())
                using (StreamContent streamContent = new StreamContent(stream))
                {
                    content.Add(streamContent, "file", fileName);
                    using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                    {
                        HttpResponseMessage response = await _importHttp.PostAsync("/api/documents/import", content, cts.Token);
                        if (!response.IsSuccessStatusCode)
                            return null;
                        return JsonConvert.DeserializeObject<ImportResponseDto>(await response.Content.ReadAsStringAsync());
                    }
                }
            }
        }

        public async Task<ImportProgressDto> GetImportProgressAsync(string documentId)
        {
            try
            {
                string json = await _http.GetStringAsync("/api/documents/" + documentId + "/progress");
                return JsonConvert.DeserializeObject<ImportProgressDto>(json);
            }
            catch (Exception ex)
            {
                AddinLogger.LogException("GetImportProgressAsync(" + documentId + ")", ex);
                return null;
            }
        }
        /// <summary>
        /// True only for a 2xx reply; an error status returns false without logging, while an
        /// exception is logged first.
        /// </summary>
        public async Task<bool> DeleteDocumentAsync(string documentId)
        {
            try
            {
                HttpResponseMessage response = await _http.DeleteAsync("/api/documents/" + documentId);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                AddinLogger.LogException("DeleteDocumentAsync(" + documentId + ")", ex);
                return false;
            }
        }
        /// <summary>
        /// Not wrapped in try, so a non-success status or a network failure throws
        /// HttpRequestException to the caller. A null query throws from Uri.EscapeDataString. The
        /// query is escaped, but fieldType is appended as given.
        /// </summary>
        public async Task<SearchResultDto> SearchAsync(string query, string fieldType = null, int maxResults = 50)
        {
            string url = string.Format("/api/search?q={0}&maxResults={1}", Uri.EscapeDataString(query), maxResults);
            if (fieldType != null)
                url += "&fieldType=" + fieldType;
            return JsonConvert.DeserializeObject<SearchResultDto>(await _http.GetStringAsync(url));
        }

        /// <summary>
        /// Returns null when the request fails but an empty string when the reply has no text, so
        /// callers can tell an error from an empty region. With F6, x = 0.25 is sent as 0.250000,
        /// and a null profile becomes "text".
        /// </summary>
        public async Task<string> ExtractTextFromRegionAsync(
            string documentId, int page,
            double x, double y, double w, double h,
            string profile = "text")
        {
            try
            {
                // Format invariant : les virgules décimales cassent le split de query string côté .NET
                string url = string.Format(
                    CultureInfo.InvariantCulture,
                    "/api/documents/{0}/pages/{1}/extract-text?x={2:F6}&y={3:F6}&w={4:F6}&h={5:F6}&profile={6}",
                    documentId, page, x, y, w, h, profile ?? "text");
                string json = await _http.GetStringAsync(url);
                ExtractTextResultDto result = JsonConvert.DeserializeObject<ExtractTextResultDto>(json);
                return result?.Text ?? string.Empty;
            }
            catch (Exception ex)
            {
                AddinLogger.LogException("ExtractTextFromRegionAsync", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns null after logging on any failure; otherwise it returns the grid together with
        /// the counts and column boundaries the service sends back.
        /// </summary>
        public async Task<ExtractTableResultDto> ExtractTableFromRegionAsync(
            string documentId, int page,
            double x, double y, double w, double h,
            IEnumerable<double> customColBoundaries = null)
        {
            try
            {
                // Format invariant : évite les virgules décimales
                string url = string.Format(
                    CultureInfo.InvariantCulture,
                    "/api/documents/{0}/pages/{1}/extract-table?x={2:F6}&y={3:F6}&w={4:F6}&h={5:F6}",
                    documentId, page, x, y, w, h);

                // Frontières colonnes manuelles — format invariant virgule uniquement
                if (customColBoundaries != null)
                {
                    // Example: boundaries 0.25 and 0.5 become "&cols=0.250000,0.500000". An empty
                    // sequence joins to "" and adds no parameter.
                    string boundaries = string.Join(",",
                        customColBoundaries.Select(v => v.ToString("F6", CultureInfo.InvariantCulture)));
                    if (!string.IsNullOrEmpty(boundaries))
                        url += "&cols=" + boundaries;
                }

                string json = await _http.GetStringAsync(url);
                return JsonConvert.DeserializeObject<ExtractTableResultDto>(json);
            }
            catch (Exception ex)
            {
                AddinLogger.LogException("ExtractTableFromRegionAsync", ex);
                return null;
            }
        }

        /// <summary>
        /// Posts the whole serialized link, including the Zone fields and ColBoundaries. A
        /// non-success status gives null, and otherwise the reply body is returned as the stored
        /// link. Network failures propagate because there is no try.
        /// </summary>
        public async Task<CellLinkDto> SaveCellLinkAsync(CellLinkDto link)
        {
            StringContent content = new StringContent(
                JsonConvert.SerializeObject(link), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await _http.PostAsync("/api/links", content);
            if (!response.IsSuccessStatusCode)
                return null;
            return JsonConvert.DeserializeObject<CellLinkDto>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// A link that does not exist produces a non-success status, which GetStringAsync turns
        /// into an exception; it is logged and null is returned.
        /// </summary>
        public async Task<CellLinkDto> GetCellLinkAsync(string workbookId, string sheetName, string cellAddress)
        {
            try
            {
                // Each segment is escaped separately so a sheet name with spaces or a slash stays
                // one path segment, e.g. "Q1 / Sales" becomes "Q1%20%2F%20Sales".
                string url = "/api/links/cell/" + Uri.EscapeDataString(workbookId) + "/" + Uri.EscapeDataString(sheetName) + "/" + Uri.EscapeDataString(cellAddress);
                string json = await _http.GetStringAsync(url);
                return JsonConvert.DeserializeObject<CellLinkDto>(json);
            }
            catch (Exception ex)
            {
                AddinLogger.LogException("GetCellLinkAsync", ex);
                return null;
            }
        }

        /// <summary>
        /// Unlike GetCellLinkAsync, failures here are not caught and reach the caller.
        /// </summary>
        public async Task<CellLinkDto[]> GetWorkbookLinksAsync(string workbookId)
        {
            return JsonConvert.DeserializeObject<CellLinkDto[]>(
                await _http.GetStringAsync("/api/links/" + Uri.EscapeDataString(workbookId)));
        }


        /// <summary>
        /// Both clients are disposed; calls made afterwards throw ObjectDisposedException.
        /// </summary>
        public void Dispose() { _http.Dispose(); _importHttp.Dispose(); }
    }
}
