/*
 * Maps the /api/documents routes that import, list, fetch, download, render, crop, read text and
 * tables from, optimize and delete stored PDFs. An import writes the upload into pdfStorageDir
 * under an id-based file name, saves a PdfDocument through DocumentRepository and hands it to
 * ImportQueue, whose progress the /progress route reads back. Every page route looks the record
 * up, then reads the stored file from disk on each call. Zone text extraction tries the
 * repository's cached words before OcrProcessor, while table extraction always asks OcrProcessor
 * for words and falls back to its plain region text.
 */
using Microsoft.AspNetCore.Http;
using Nortadex.Core.Extraction;
using Nortadex.Core.Models;
using Nortadex.Core.PDF;
using Nortadex.Core.Storage;
using Nortadex.Service.Workers;
using SkiaSharp;
using PDFtoImage;

using System.Drawing;

namespace Nortadex.Service.Endpoints;

public static class DocumentEndpoints
{
    /// <summary>
    /// Extension method called once at startup with the directory imports are written to;
    /// File.Create throws when that directory does not exist, so it must be created beforehand.
    /// </summary>
    public static void MapDocumentEndpoints(this WebApplication app, string pdfStorageDir)
    {
        // Every route below is relative to this prefix, so "/" answers /api/documents and
        // "/{id}/download" answers /api/documents/{id}/download.
        var group = app.MapGroup("/api/documents");

        group.MapGet("/", async (DocumentRepository repo) =>
        {
            var docs = await repo.GetDocumentsAsync();
            // Unlike the single-document route, this list projection leaves out StoredPath and
            // FilePath.
            return Results.Ok(docs.Select(d => new
            {
                d.Id,
                d.FileName,
                d.FileSizeBytes,
                d.PageCount,
                d.ImportedAt,
                d.IsScanned,
                d.IsIndexed,
                d.Tags,
            }));
        });

        group.MapGet("/{id}", async (string id, DocumentRepository repo) =>
        {
            var doc = await repo.GetByIdAsync(id);
            // A null record from the repository becomes 404; otherwise the projection also exposes
            // StoredPath.
            return doc is null ? Results.NotFound() : Results.Ok(new
            {
                doc.Id,
                doc.FileName,
                doc.StoredPath,
                doc.FileSizeBytes,
                doc.PageCount,
                doc.ImportedAt,
                doc.IsScanned,
                doc.IsIndexed,
                doc.Tags,
            });
        });

        group.MapPost("/import", async (HttpRequest request, DocumentRepository repo, ImportQueue queue, PdfReader pdfReader) =>
        {
            // ReadFormAsync needs a form content type, so checking first yields a 400 rather than
            // an exception; HasFormContentType is also true for url-encoded forms.
            if (!request.HasFormContentType)
                return Results.BadRequest("Content-Type doit être multipart/form-data");

            var form = await request.ReadFormAsync();
            var file = form.Files.GetFile("file");

            if (file is null || file.Length == 0)
                return Results.BadRequest("Aucun fichier fourni");

            // Acceptance rests on the file name's extension alone, compared case-insensitively, so
            // "Scan.PDF" passes.
            if (!file.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                return Results.BadRequest("Seuls les fichiers PDF sont acceptés");

            // A missing field gives null and an empty field gives "", and the next check treats
            // both as absent.
            var targetDocId = form.ContainsKey("targetDocId") ? form["targetDocId"].ToString() : null;

            // A UUID-shaped `targetDocId` supplied by the client is kept as the
            // document id, so a re-import keeps the id returned at the first
            // import; otherwise a fresh UUID is generated.
            string docId;
            if (!string.IsNullOrEmpty(targetDocId) && Guid.TryParse(targetDocId, out _))
            {
                // The client's spelling is kept as is, so any format Guid.TryParse accepts, such
                // as 32 digits without hyphens, becomes the id and file name verbatim.
                docId = targetDocId!;
            }
            else
            {
                docId = Guid.NewGuid().ToString();
            }

            // The stored name depends only on the id, so a re-import with the same targetDocId
            // truncates and rewrites the same file through File.Create.
            var storedFileName = $"{docId}.pdf";
            var storedPath = Path.Combine(pdfStorageDir, storedFileName);

            // The using block closes the stream before GetPageCount opens the file by path.
            using (var stream = File.Create(storedPath))
                await file.CopyToAsync(stream);

            var pageCount = 0;
            // Any failure while counting pages is swallowed and leaves PageCount at 0, so the
            // import still goes ahead.
            try { pageCount = pdfReader.GetPageCount(storedPath); } catch { }

            var document = new PdfDocument
            {
                Id = docId,
                FileName = file.FileName,
                FilePath = file.FileName,
                StoredPath = storedPath,
                FileSizeBytes = file.Length,
                PageCount = pageCount,
                ImportedAt = DateTime.UtcNow,
            };

            // The record is saved before queueing, so GET /{id} finds it while processing is still
            // pending.
            await repo.SaveDocumentAsync(document);
            queue.Enqueue(document);

            // Answers 202 with a Location pointing at the progress route, which the client can
            // poll.
            return Results.Accepted($"/api/documents/{docId}/progress", new
            {
                Id = docId,
                FileName = file.FileName,
                Status = "queued",
            });
        })
        .DisableAntiforgery();

        group.MapGet("/{id}/download", async (string id, DocumentRepository repo) =>
        {
            var doc = await repo.GetByIdAsync(id);
            if (doc is null)
                return Results.NotFound();

            // A record whose file is gone from disk also gets 404.
            if (!File.Exists(doc.StoredPath))
                return Results.NotFound();

            var bytes = await File.ReadAllBytesAsync(doc.StoredPath);
            // The third argument names the download after the original upload, not the id-based
            // stored name.
            return Results.File(bytes, "application/pdf", doc.FileName);
        });

        group.MapGet("/{id}/progress", (string id, ImportQueue queue) =>
        {
            // Progress comes from ImportQueue only; an id the queue has no entry for gives 404
            // even when the document is stored.
            var progress = queue.GetProgress(id);
            return progress is null ? Results.NotFound() : Results.Ok(progress);
        });

        // dpi is a non-nullable query parameter, so minimal APIs reject a request that leaves it
        // out.
        group.MapGet("/{id}/pages/{page}/render", async (string id, int page, int dpi, DocumentRepository repo) =>
        {
            var doc = await repo.GetByIdAsync(id);
            if (doc is null || !File.Exists(doc.StoredPath))
                return Results.NotFound();

            // Pages are 1-based in the URL and 0-based for Conversion.ToImage, hence page - 1
            // below; 0 or negative values render the first page, and no upper bound is checked
            // here.
            if (page < 1)
                page = 1;

            // For example dpi=600 renders at 200 and dpi=10 at 72.
            dpi = Math.Clamp(dpi, 72, 200);

            var pdfBytes = await File.ReadAllBytesAsync(doc.StoredPath);
            // The stored bytes are passed as a base64 string because that is the input this
            // ToImage overload takes.
            var pdfBase64 = Convert.ToBase64String(pdfBytes);
            using var bitmap = Conversion.ToImage(
                pdfBase64,
                page: page - 1,
                options: new RenderOptions(Dpi: dpi));

            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 85);
            return Results.Bytes(data.ToArray(), "image/jpeg");
        });

        group.MapGet("/{id}/pages/{page}/zone-image", async (
            string id, int page,
            double x, double y, double w, double h,
            double? margin,
            int? dpi,
            DocumentRepository repo) =>
        {
            var doc = await repo.GetByIdAsync(id);
            if (doc is null || !File.Exists(doc.StoredPath))
                return Results.NotFound();

            if (page < 1)
                page = 1;

            // Unlike render, dpi is optional here, with a default of 200 and a ceiling of 300; the
            // margin defaults to 0.35 of the zone size on each side.
            var renderDpi = Math.Clamp(dpi ?? 200, 72, 300);
            var m = Math.Clamp(margin ?? 0.35, 0, 2);
            // x, y, w, h are fractions of the page. With x=0.5, y=0.2, w=0.2, h=0.1 and m=0.35:
            // mx=0.43, my=0.165, mw=min(0.57, 0.34)=0.34, mh=min(0.835, 0.17)=0.17. Near the left
            // edge the start is clamped to 0 while the width is not reduced.
            double mx = Math.Max(0, x - w * m);
            double my = Math.Max(0, y - h * m);
            double mw = Math.Min(1 - mx, w * (1 + 2 * m));
            double mh = Math.Min(1 - my, h * (1 + 2 * m));

            var pdfBytes = await File.ReadAllBytesAsync(doc.StoredPath);
            var pdfBase64 = Convert.ToBase64String(pdfBytes);
            using var fullBitmap = Conversion.ToImage(
                pdfBase64,
                page: page - 1,
                options: new RenderOptions(Dpi: renderDpi));

            // Fractions become pixels by truncation; on a 1700 px wide page, mx=0.43 gives px=731
            // and mw=0.34 gives pw=578. The Min keeps the crop inside the bitmap and the Max keeps
            // each side at least 1 px.
            int px = Math.Max(0, (int)(mx * fullBitmap.Width));
            int py = Math.Max(0, (int)(my * fullBitmap.Height));
            int pw = Math.Max(1, Math.Min((int)(mw * fullBitmap.Width), fullBitmap.Width - px));
            int ph = Math.Max(1, Math.Min((int)(mh * fullBitmap.Height), fullBitmap.Height - py));

            using var cropped = new SKBitmap(pw, ph, false);
            // The canvas is disposed before SKImage.FromBitmap so the drawing is complete before
            // encoding.
            using (var canvas = new SKCanvas(cropped))
                canvas.DrawBitmap(fullBitmap, new SKRectI(px, py, px + pw, py + ph), new SKRectI(0, 0, pw, ph));

            using var image = SKImage.FromBitmap(cropped);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return Results.Bytes(data.ToArray(), "image/png");
        });

        group.MapGet("/{id}/pages/{page}/extract-text", async (
            string id, int page,
            double x, double y, double w, double h,
            string? profile,
            DocumentRepository repo,
            OcrProcessor ocr) =>
        {
            var doc = await repo.GetByIdAsync(id);
            if (doc is null || !File.Exists(doc.StoredPath))
                return Results.NotFound();

            // Missing or unknown profiles map to Text; "calcul" has its own OCR profile but falls
            // to FreeText below, so it is never normalized.
            var zoneProfile = (profile ?? "text").ToLowerInvariant() switch
            {
                "number" => ZoneOcrProfile.Number,
                "calcul" => ZoneOcrProfile.Calcul,
                "date" => ZoneOcrProfile.Date,
                "invoice" => ZoneOcrProfile.InvoiceNumber,
                _ => ZoneOcrProfile.Text,
            };

            var fieldType = zoneProfile switch
            {
                ZoneOcrProfile.Number => FieldType.Amount,
                ZoneOcrProfile.Date => FieldType.Date,
                ZoneOcrProfile.InvoiceNumber => FieldType.InvoiceNumber,
                _ => FieldType.FreeText,
            };

            string text;
            float confidence;
            string method;

            // 1) Try direct PDF text layer first; keep it only if it is usable for the selected profile.
            var words = await repo.GetWordsAsync(id, page);
            // Cached words for the page come from the repository; when there are none, method is
            // set to "ocr" so step 2 runs.
            if (words.Count > 0)
            {
                // Cached text is kept only when IsUsable accepts it for the profile, and it is
                // then reported with confidence 1.0.
                var cacheText = ZoneTextComposer.Compose(words, x, y, w, h);
                if (ZoneTextComposer.IsUsable(cacheText, zoneProfile))
                {
                    text = cacheText;
                    method = "cache";
                    confidence = 1.0f;
                }
                else
                {
                    text = string.Empty;
                    method = "ocr";
                    confidence = 0;
                }
            }
            else
            {
                text = string.Empty;
                method = "ocr";
                confidence = 0;
            }

            // 2) Otherwise fall back to OCR of the region.
            if (method != "cache")
            {
                (text, confidence) = await ocr.ExtractRegionTextAsync(
                    doc.StoredPath, page, x, y, w, h, zoneProfile, 0.03);
            }

            // 3) For calcul zones, keep only the actual amount line(s).
            if (zoneProfile == ZoneOcrProfile.Calcul && !string.IsNullOrWhiteSpace(text))
            {
                // When no amount line is found, the unfiltered text is kept rather than an empty
                // result.
                var amountLines = AmountLineFilter.KeepAmountLines(text);
                if (!string.IsNullOrWhiteSpace(amountLines))
                    text = amountLines;
            }

            // 4) Apply normalization if the field type is not Text
            var normalized = false;
            // Blank text and the Text and Calcul profiles skip normalization, and the normalized
            // flag tells the client which case applied.
            if (!string.IsNullOrWhiteSpace(text) && fieldType != FieldType.FreeText)
            {
                text = FieldNormalizationService.Normalize(text, fieldType);
                normalized = true;
            }

            // Blank text is still returned with 200.
            return Results.Ok(new { text = text ?? string.Empty, method, normalized, confidence });
        });

        group.MapGet("/{id}/pages/{page}/extract-table", async (
            string id, int page,
            double x, double y, double w, double h,
            string? cols,
            DocumentRepository repo,
            OcrProcessor ocr) =>
        {
            var doc = await repo.GetByIdAsync(id);
            if (doc is null || !File.Exists(doc.StoredPath))
                return Results.NotFound();

            // Parse custom column boundaries from the frontend
            List<double>? customCols = null;
            if (!string.IsNullOrWhiteSpace(cols))
            {
                // With "0.6, 0.3,abc,1.5" the result is [0.3, 0.6], since unparsable entries
                // become -1 and are dropped along with values above 1. Duplicates are kept, and
                // input that yields no valid value gives an empty list rather than null.
                customCols = cols.Split(',')
                    .Select(s => double.TryParse(s.Trim(), System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : -1)
                    .Where(v => v >= 0 && v <= 1.0)
                    .OrderBy(v => v)
                    .ToList();
            }

            // Words come from OcrProcessor here, not from the repository's cached text layer.
            var words = await ocr.ExtractRegionWordsAsync(doc.StoredPath, page, x, y, w, h);

            TableExtractionInfo info;
            if (words.Count > 0)
            {
                info = TableExtractor.BuildGridWithInfo(words, customCols);
            }
            else
            {
                // The fallback OCRs the region with the Text profile and a margin argument of 0,
                // then builds the grid from plain text.
                var (textRaw, _) = await ocr.ExtractRegionTextAsync(
                    doc.StoredPath, page, x, y, w, h, ZoneOcrProfile.Text, 0);
                info = TableExtractor.BuildFromText(textRaw, customCols);
            }

            return Results.Ok(new
            {
                grid = info.Grid,
                rows = info.Grid.Length,
                cols = info.Grid.Length > 0 ? info.Grid.Max(r => r.Length) : 0,
                columnBoundaries = info.ColBoundaries,
            });
        });

        // GET /api/documents/{id}/embed-ready
        //
        // Returns the stored PDF prepared for embedding by the optimizer,
        // with diagnostic headers describing the result:
        //   X-Nortadex-Optimized          "true" | "false"
        //   X-Nortadex-Compression        compression applied
        //   X-Nortadex-Classification     document classification
        //   X-Nortadex-Original-Sha256    hash of the stored bytes
        //   X-Nortadex-Embedded-Sha256    hash of the returned bytes
        //   X-Nortadex-Original-Size      bytes
        //   X-Nortadex-Embedded-Size      bytes
        //   X-Nortadex-Compression-Ratio  ratio
        //   X-Nortadex-Page-Count         pages
        //   X-Nortadex-Reason             printable ASCII reason
        group.MapGet("/{id}/embed-ready", async (
            string id,
            DocumentRepository repo,
            ILoggerFactory loggerFactory,
            HttpContext ctx) =>
        {
            var doc = await repo.GetByIdAsync(id);
            if (doc is null || !File.Exists(doc.StoredPath))
                return Results.NotFound();

            var original = await File.ReadAllBytesAsync(doc.StoredPath);

            // Run the optimizer on a thread pool thread to avoid blocking
            // the request on long inputs.
            var log = loggerFactory.CreateLogger("Nortadex.PdfOptimizer");
            // Task.Run moves the optimizer off the request thread, and the request awaits its
            // result.
            var res = await Task.Run(() => PdfOptimizer.PrepareForEmbed(original, log));

            // Build the response with diagnostic headers the client can use
            // to detect content changes.
            var headers = ctx.Response.Headers;
            // The headers are written to ctx.Response before the file result starts the body,
            // which is why they are set here rather than after the return.
            headers["X-Nortadex-Optimized"] = res.Optimized ? "true" : "false";
            headers["X-Nortadex-Compression"] = res.Compression;
            headers["X-Nortadex-Classification"] = res.Classification.ToString();
            headers["X-Nortadex-Original-Sha256"] = res.OriginalSha256;
            headers["X-Nortadex-Embedded-Sha256"] = res.EmbeddedSha256;
            headers["X-Nortadex-Original-Size"] = res.OriginalSize.ToString();
            headers["X-Nortadex-Embedded-Size"] = res.EmbeddedSize.ToString();
            // "F4" with the invariant culture gives a ratio of 0.5 as "0.5000", with a dot
            // whatever the server's culture.
            headers["X-Nortadex-Compression-Ratio"] = res.CompressionRatio.ToString("F4",
                System.Globalization.CultureInfo.InvariantCulture);
            headers["X-Nortadex-Page-Count"] = res.PageCount.ToString();
            // Only printable ASCII survives, so "é" or a line break in Reason is dropped; Kestrel
            // by default rejects header values containing non-ASCII characters.
            headers["X-Nortadex-Reason"] = new string(res.Reason.Where(c => c >= 32 && c <= 126).ToArray());

            // The body is the optimizer's output, which may differ from the stored file, as the
            // two Sha256 headers show.
            return Results.File(res.Bytes, "application/pdf", doc.FileName);
        });

        group.MapDelete("/{id}", async (string id, DocumentRepository repo) =>
        {
            var doc = await repo.GetByIdAsync(id);
            if (doc is null)
                return Results.NotFound();

            // The file is deleted before the record, and a file already gone is tolerated. If
            // DeleteDocumentAsync then fails, the record stays without its file, and the routes
            // above answer 404 for it.
            if (File.Exists(doc.StoredPath))
                File.Delete(doc.StoredPath);

            await repo.DeleteDocumentAsync(id);
            return Results.NoContent();
        });
    }
}
