using System.Runtime;
using Tesseract;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace Nortadex.Core.PDF;

/// <summary>
/// Processeur OCR utilisant Tesseract pour extraire le texte des PDF scannés
/// </summary>
public class OcrProcessor : IDisposable
{
    private readonly ILogger<OcrProcessor> _logger;
    private readonly string _tessDataPath;
    private readonly OcrDebugOptions _debug;
    private readonly OcrPreprocessingConfig _prepConfig;

    // Parallélisme OCR : le moteur Tesseract n'est pas thread-safe, on maintient un pool
    // de Parallelism engines (créés paresseusement). Chaque page de l'import est
    // rendue puis reconnue en parallèle. Parallelism vaut la moitié des cœurs, borné entre 1 et 3.
    private static readonly int Parallelism = Math.Max(1, Math.Min(3, Environment.ProcessorCount / 2));
    private static readonly SemaphoreSlim RenderGate = new(1, 1);
    private TesseractEnginePool? _enginePool;
    private OcrOrchestratorV2? _orchestratorV2; // V2 orchestrator
    private readonly object _lazyLock = new();

    private const string DefaultLanguages = "fra+eng"; // Français + Anglais
    /// <summary>
    /// This DPI is used only for full-page rendering. Zone reads render at 300 DPI.
    /// </summary>
    private const int RenderDpi = 205;

    public OcrProcessor(
        ILogger<OcrProcessor> logger,
        string tessDataPath,
        OcrDebugOptions? debugOptions = null,
        OcrPreprocessingConfig? preprocessingConfig = null)
    {
        _logger = logger;
        _tessDataPath = tessDataPath;
        _debug = debugOptions ?? OcrDebugOptions.Disabled;
        _prepConfig = preprocessingConfig ?? OcrPreprocessingConfig.Default;
    }

    /// <summary>
    /// The pool is created the first time it is needed and shared by the page OCR, the zone reads
    /// and the orchestrator.
    /// </summary>
    private TesseractEnginePool GetEnginePool()
    {
        // Page tasks call both getters at once, so creation is locked: one pool, one orchestrator.
        lock (_lazyLock) return _enginePool ??= new TesseractEnginePool(_tessDataPath, DefaultLanguages, Parallelism);
    }

    private OcrOrchestratorV2 GetOrchestratorV2()
    {
        lock (_lazyLock)
        {
            if (_orchestratorV2 == null)
            {
                _orchestratorV2 = new OcrOrchestratorV2(_logger, GetEnginePool(), _debug, _prepConfig);
            }
            return _orchestratorV2;
        }
    }
    
    /// <summary>
    /// Traite un fichier PDF et extrait le texte de chaque page
    /// </summary>
    /// <param name="pdfPath">Chemin vers le fichier PDF</param>
    /// <param name="progress">Callback de progression (pageActuelle, totalPages)</param>
    public async Task<List<PageContent>> ProcessPdfAsync(
        string pdfPath,
        IProgress<(int completed, int total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Compter les pages et extraire le texte natif PDFPig AVANT de libérer le document :
        // ce texte est transmis à la reconnaissance de chaque page.
        int totalPages;
        string?[] pdfPigTexts = [];

        using (var document = PdfDocument.Open(pdfPath))
        {
            totalPages = document.NumberOfPages;
            // Slot 0 stays unused, so the array is indexed by the 1-based page number. Both this
            // array and pageResults are sized totalPages + 1 for that reason.
            pdfPigTexts = new string?[totalPages + 1];
            for (int i = 1; i <= totalPages; i++)
            {
                var page = document.GetPage(i);
                pdfPigTexts[i] = string.Join(" ", page.GetWords().Select(w => w.Text)).Trim();
            }
        }

        // Une seule lecture des octets, partagés par le rendu de toutes les pages.
        var pdfBytes = File.ReadAllBytes(pdfPath);

        // === OCR en parallèle ===
        // Toutes les pages sont lancées, chacune louant un engine au pool ; le nombre de
        // pages traitées simultanément est borné par `Parallelism`.
        var pageResults = new PageContent[totalPages + 1];
        var completed = 0;
        // This caps how many page tasks run at once to Parallelism, the same size as the engine
        // pool, so a page that passes this gate can get an engine without a long wait. It is
        // disposed only after Task.WhenAll, once every Release has run.
        using var slots = new SemaphoreSlim(Parallelism, Parallelism);
        var tasks = new List<Task>(totalPages);
        for (int i = 1; i <= totalPages; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each lambda needs its own copy of the page number, because the for variable i is
            // shared by every iteration and would already have moved on when the task runs.
            var page = i;
            tasks.Add(Task.Run(async () =>
            {
                await slots.WaitAsync(cancellationToken);
                try
                {
                // Timeout par page via token lié : une page qui bloque (OCR pathologique)
                // n'est plus attendue — elle est abandonnée (texte vide) au bout de 60 s et
                // le lot continue ; son travail en cours garde son engine jusqu'à sa fin. Une
                // annulation utilisateur (cancellationToken) reste propagée normalement.
                using var pageCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                pageCts.CancelAfter(TimeSpan.FromSeconds(60));
                try
                {
                    pageResults[page] = await ProcessPageAsync(pdfBytes, page, pdfPigTexts[page], pageCts.Token).WaitAsync(pageCts.Token);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    _logger.LogWarning("OCR page {Page}/{Total} — timeout dépassé, page ignorée",
                        page, totalPages);
                    pageResults[page] = new PageContent
                    {
                        PageNumber = page,
                        Text = string.Empty,
                        Words = new List<WordPosition>(),
                    };
                }
                // Pages finish in any order and on several threads at once. Interlocked keeps the
                // count exact, and progress reports how many pages are done, not which page.
                var done = Interlocked.Increment(ref completed);
                progress?.Report((done, totalPages));
                _logger.LogDebug("OCR page {Page}/{Total} — {Chars} car. extraits ({Done} terminées)",
                    page, totalPages, pageResults[page].Text.Length, done);
                }
                finally
                {
                    // Releasing in finally frees the slot even when the page throws or is
                    // cancelled, so the pages still waiting are not held up for ever.
                    slots.Release();
                }
            }, cancellationToken));
        }
        await Task.WhenAll(tasks);
        var results = new List<PageContent>(totalPages);
        // Results are rebuilt in page order, whatever order the tasks finished in.
        for (int i = 1; i <= totalPages; i++) results.Add(pageResults[i]);

        ReleaseMemoryAfterBatch();
        return results;
    }

    /// <summary>
    /// Après un import OCR, les tampons d'images deviennent éligibles au GC mais ne sont
    /// pas rendus au système tant que le GC ne compacte pas le LOH. On déclenche donc un
    /// cycle complet avec compactage du LOH, une seule fois après le lot, pas par page.
    /// </summary>
    private void ReleaseMemoryAfterBatch()
    {
        try
        {
            var before = GC.GetTotalMemory(forceFullCollection: false);
            // CompactOnce applies to the next blocking full collection only, after which the
            // runtime sets the mode back to Default.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // The second collection reclaims the objects whose finalizers ran during
            // WaitForPendingFinalizers.
            GC.Collect();
            _logger.LogDebug("Mémoire rendue après import : {Before} Mo -> {After} Mo",
                before / 1048576L, GC.GetTotalMemory(forceFullCollection: false) / 1048576L);
        }
        catch (Exception ex)
        {
            // A failure here only costs memory, so it is logged and never breaks the import that
            // has already succeeded.
            _logger.LogDebug("ReleaseMemoryAfterBatch — {Msg}", ex.Message);
        }
    }

    /// <summary>
    /// Traite une page PDF spécifique. Le PDF est déjà chargé en mémoire (passé en paramètre)
    /// pour éviter un rechargement disque à chaque page.
    /// <para><paramref name="pdfPigText"/> : texte extraït par PDFPig pour cette page (peut
    /// contenir des chiffres pour les PDFs avec couche texte, ou être vide pour les scans).</para>
    /// </summary>
    private async Task<PageContent> ProcessPageAsync(byte[] pdfBytes, int pageNumber, string? pdfPigText, CancellationToken cancellationToken = default)
    {
        var imagePath = await RenderPageToImageAsync(pdfBytes, pageNumber);
        string? cappedPath = null;
        try
        {
            // Plafonner la taille de l'image avant l'OCR
            var finalPath = CapImageSizeIfNeeded(imagePath);
            // A different path means a resized copy exists. By that point the original has already
            // been deleted by CapImageSizeIfNeeded.
            if (!string.Equals(finalPath, imagePath, StringComparison.OrdinalIgnoreCase))
                cappedPath = finalPath; // seulement si une copie redimensionnée a été produite

            using var bitmap = SKBitmap.Decode(finalPath);

            var tesseractWords = new List<WordPosition>();
            var ocrText = await GetOrchestratorV2().RecognizeAsync(bitmap, pdfPigText, null, tesseractWords);

            // Si aucun mot avec position n'a été produit (PDF natif, ou fallback non-positionné),
            // on garde la voie legacy qui tente Tesseract directement.
            if (tesseractWords.Count == 0)
            {
                // The width and height come from the image that was actually OCR'd, so the
                // normalised boxes match it. If decoding failed, both are 0 and the boxes stay in
                // pixels.
                tesseractWords = ExtractWordPositions(finalPath, bitmap?.Width ?? 0, bitmap?.Height ?? 0);
            }

            return new PageContent
            {
                PageNumber = pageNumber,
                Text = ocrText,
                Words = tesseractWords // Mots avec coordonnées pour layout-aware parsing
            };
        }
        finally
        {
            // File.Exists covers the resized case, where imagePath is already gone. Temporary PNGs
            // are removed even when recognition throws.
            if (File.Exists(imagePath))
                File.Delete(imagePath);
            if (cappedPath != null && File.Exists(cappedPath))
                File.Delete(cappedPath);
        }
    }
    
    /// <summary>
    /// Fallback avec coordonnées : lance Tesseract directement pour extraire texte + positions.
    /// Utilisé quand la V2 (engines + profiles) ne produit pas de mots avec coords.
    /// </summary>
    private List<WordPosition> ExtractWordPositions(string imagePath, int imageWidth = 0, int imageHeight = 0)
    {
        try
        {
            using var lease = GetEnginePool().Rent();
            using var img = Pix.LoadFromFile(imagePath);
            using var page = lease.Engine.Process(img);
            return ExtractWords(page, imageWidth, imageHeight);
        }
        catch (Exception ex)
        {
            _logger.LogDebug("ExtractWordPositions — échec : {Msg}", ex.Message);
            return [];
        }
    }
    
    /// <summary>
    /// Si l'image d'une page dépasse 2400 px de côté, la redimensionne pour que
    /// Tesseract la traite rapidement. Retourne le chemin final (l'original si pas de resize).
    /// </summary>
    private string CapImageSizeIfNeeded(string imagePath)
    {
        const int MaxSide = 2400; // px
        using var orig = SKBitmap.Decode(imagePath);
        if (orig == null || (orig.Width <= MaxSide && orig.Height <= MaxSide))
            return imagePath; // pas besoin

        // One factor for both axes keeps the aspect ratio. For example, 3400×2200 gives scale
        // 2400/3400 ≈ 0.706, which makes the image 2400×1552.
        float scale = Math.Min((float)MaxSide / orig.Width, (float)MaxSide / orig.Height);
        int newW = (int)(orig.Width * scale);
        int newH = (int)(orig.Height * scale);

        using var resized = orig.Resize(new SKImageInfo(newW, newH), new SKSamplingOptions(SKCubicResampler.Mitchell));
        var cappedPath = Path.Combine(Path.GetTempPath(), $"nortadex_capped_{Guid.NewGuid()}.png");
        using (var img = SKImage.FromBitmap(resized))
        using (var data = img.Encode(SKEncodedImageFormat.Png, 100))
            File.WriteAllBytes(cappedPath, data.ToArray());

        _logger.LogDebug("Page redimensionnée {W}×{H} → {NW}×{NH} (cap {Max}px)",
            orig.Width, orig.Height, newW, newH, MaxSide);

        // Supprime l'original (le caller a déjà choisi cappedPath)
        File.Delete(imagePath);
        return cappedPath;
    }

    /// <summary>
    /// Extrait les mots Tesseract avec coordonnées bbox normalisées [0..1]
    /// (coordonnées en pixels si la taille de l'image n'est pas connue).
    /// </summary>
    internal static List<WordPosition> ExtractWords(Tesseract.Page page, int imageWidth = 0, int imageHeight = 0)
    {
        var words = new List<WordPosition>();
        using var iter = page.GetIterator();
        iter.Begin();
        // A size of 0 leaves the scale at 1, so the coordinates stay in pixels.
        double scaleX = imageWidth > 0 ? 1.0 / imageWidth : 1.0;
        double scaleY = imageHeight > 0 ? 1.0 / imageHeight : 1.0;
        do
        {
            // Inside do/while, continue jumps to the while condition, so Next still advances the
            // iterator and the loop cannot stick on one word.
            if (!iter.TryGetBoundingBox(PageIteratorLevel.Word, out var rect))
                continue;

            var text = iter.GetText(PageIteratorLevel.Word);
            if (string.IsNullOrWhiteSpace(text)) continue;

            var trimmed = text.Trim();
            words.Add(new WordPosition
            {
                Text = trimmed,
                BoundingBox = new Models.BoundingBox
                {
                    X = rect.X1 * scaleX,
                    Y = rect.Y1 * scaleY,
                    Width = rect.Width * scaleX,
                    Height = rect.Height * scaleY
                }
            });
        }
        while (iter.Next(PageIteratorLevel.Word));

        return words;
    }

    /// <summary>
    /// Rend une page PDF en image PNG dans un fichier temporaire et retourne son chemin.
    /// </summary>
    private async Task<string> RenderPageToImageAsync(byte[] pdfBytes, int pageNumber)
    {
        // Tesseract requiert un chemin (Pix.LoadFromFile) : le PNG rendu par PDFtoImage
        // est écrit dans un fichier temporaire.
        var tempPath = Path.Combine(Path.GetTempPath(), $"nortadex_ocr_{Guid.NewGuid()}.png");

        // Le rendu PDFtoImage est sérialisé via un sémaphore statique partagé par tous les appels.
        await RenderGate.WaitAsync();
        try
        {
            using var skBitmap = PDFtoImage.Conversion.ToImage(
                pdfBytes,
                page: pageNumber - 1,
                options: new PDFtoImage.RenderOptions(Dpi: RenderDpi));

            using var image = SKImage.FromBitmap(skBitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            await File.WriteAllBytesAsync(tempPath, data.ToArray());
            _logger.LogDebug("Page {Page} rendue → {Path} ({Kb} KB)", pageNumber, Path.GetFileName(tempPath), data.Size / 1024);
        }
        finally
        {
            RenderGate.Release();
        }

        return tempPath;
    }

    /// <summary>
    /// Rend une zone d'une page en image (300 DPI, marge autour de la zone), l'agrandit si elle
    /// est petite, ajoute une bordure et OCRise avec moteur + profil explicites — lecture des
    /// cellules (numéro d'écriture...).
    /// </summary>
    public async Task<(string Text, float Score)> ExtractRegionTextAsync(
        string pdfPath, int pageNumber, double x, double y, double w, double h,
        ZoneOcrProfile profile = ZoneOcrProfile.Text, double marginFactor = 0.03)
    {
        return await Task.Run(async () =>
        {
            // Élargir la zone d'une marge (fraction de la plus petite dimension) : les glyphes
            // collés au bord sont coupés sinon.
            var mx = Math.Min(w, h) * marginFactor;
            var ex = Math.Max(0.0, x - mx);
            var ey = Math.Max(0.0, y - mx);
            // The width and height are clamped so the enlarged zone never passes the right or
            // bottom edge of the page (1.0).
            var ew = Math.Min(1.0 - ex, w + 2 * mx);
            var eh = Math.Min(1.0 - ey, h + 2 * mx);

            // The PDF is handed to PDFtoImage as a Base64 string.
            var pdfBase64 = Convert.ToBase64String(File.ReadAllBytes(pdfPath));
            using var fullBitmap = PDFtoImage.Conversion.ToImage(
                pdfBase64,
                page: pageNumber - 1,
                options: new PDFtoImage.RenderOptions(Dpi: 300));

            // The pixel crop is clamped to the bitmap and is at least 1×1, so a zone at or beyond
            // an edge still gives a valid SKBitmap.
            int cropX = Math.Max(0, (int)(ex * fullBitmap.Width));
            int cropY = Math.Max(0, (int)(ey * fullBitmap.Height));
            int cropW = Math.Max(1, Math.Min((int)(ew * fullBitmap.Width), fullBitmap.Width - cropX));
            int cropH = Math.Max(1, Math.Min((int)(eh * fullBitmap.Height), fullBitmap.Height - cropY));

            using var cropped = new SKBitmap(cropW, cropH);
            using (var canvas = new SKCanvas(cropped))
                canvas.DrawBitmap(fullBitmap,
                    new SKRectI(cropX, cropY, cropX + cropW, cropY + cropH),
                    new SKRectI(0, 0, cropW, cropH));

            // Zone petite → agrandissement à 600 px minimum de côté
            using var scaled = (cropW < 600 || cropH < 600)
                ? cropped.Resize(
                    new SKImageInfo((int)(cropW * Math.Max(600.0 / cropW, 600.0 / cropH)),
                                    (int)(cropH * Math.Max(600.0 / cropW, 600.0 / cropH))),
                    new SKSamplingOptions(SKCubicResampler.Mitchell))
                : cropped;

            // A 12 px border is added around the upscaled zone so that no glyph touches the image
            // edge.
            using var withBorder = ImagePreprocessingPipeline.AddBorder(scaled, 12);

            return await GetOrchestratorV2().RecognizeWithScoreAsync(withBorder, "", profile);
        });
    }

    /// <summary>
    /// Rend une zone cochée et OCRise TOUS les mots avec leurs boîtes normalisées :
    /// Windows OCR et Tesseract direct sur l'image 300 DPI tournent en parallèle, et le
    /// moteur ayant produit le plus de mots est retenu.
    /// </summary>
    public async Task<List<WordBox>> ExtractRegionWordsAsync(
        string pdfPath, int pageNumber, double x, double y, double w, double h)
    {
        // Rendu unique de la zone en mémoire, partagé par les deux passes
        var (pngBytes, bmpW, bmpH) = await Task.Run(() =>
        {
            var pdfBase64 = Convert.ToBase64String(File.ReadAllBytes(pdfPath));
            using var fullBitmap = PDFtoImage.Conversion.ToImage(
                pdfBase64, page: pageNumber - 1,
                options: new PDFtoImage.RenderOptions(Dpi: 300));

            int cx = Math.Max(0, (int)(x * fullBitmap.Width));
            int cy = Math.Max(0, (int)(y * fullBitmap.Height));
            int cw = Math.Max(1, Math.Min((int)(w * fullBitmap.Width), fullBitmap.Width - cx));
            int ch = Math.Max(1, Math.Min((int)(h * fullBitmap.Height), fullBitmap.Height - cy));

            using var cropped = new SKBitmap(cw, ch);
            using (var canvas = new SKCanvas(cropped))
                canvas.DrawBitmap(fullBitmap, new SKRectI(cx, cy, cx + cw, cy + ch),
                    new SKRectI(0, 0, cw, ch));

            using var image = SKImage.FromBitmap(cropped);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return (data.ToArray(), cw, ch);
        });

        // Tesseract et Windows OCR en parallèle ; Windows l'emporte à égalité
        var tessTask = Task.Run(() => TesseractWords(pngBytes, bmpW, bmpH));

        List<WordBox> winWords;
        using (var bmpForWin = SKBitmap.Decode(pngBytes))
            winWords = await WindowsOcrEngine.RecognizeWithWordsAsync(bmpForWin);

        var tessWords = await tessTask;
        // Windows is kept when the two counts are equal. Both lists are in fractions of the zone,
        // so they are interchangeable.
        var all = winWords.Count >= tessWords.Count ? winWords : tessWords;
        string engine = winWords.Count >= tessWords.Count ? "Windows" : "Tesseract";

        _logger.LogInformation("[TABLE-OCR] Moteur retenu : {Engine} ({W} mots Win / {T} mots Tess)",
            engine, winWords.Count, tessWords.Count);
        foreach (var wd in all)
            _logger.LogDebug("[TABLE-OCR/{E}] \"{Text}\"  X={X:F3} Y={Y:F3} CenterX={CX:F3}",
                engine, wd.Text, wd.X, wd.Y, wd.CenterX);
        return all;
    }

    /// <summary>
    /// Tesseract direct sur la zone (image 300 DPI non prétraitée, agrandie si petite),
    /// PSM 11 (sparse text). Les boîtes mots sont ramenées en fractions de la zone.
    /// </summary>
    private List<WordBox> TesseractWords(byte[] pngBytes, int bmpW, int bmpH)
    {
        var imgBytes = pngBytes;
        int w = bmpW;
        int h = bmpH;

        // Zones under 500 px on a side are upscaled with the same ratio. Boxes are then divided by
        // the scaled w and h, so the fractions stay relative to the zone.
        if (bmpW < 500 || bmpH < 500)
        {
            using var bmp = SKBitmap.Decode(pngBytes);
            float scale = Math.Max(500f / bmpW, 500f / bmpH);
            w = (int)(bmpW * scale);
            h = (int)(bmpH * scale);
            using var scaled = bmp.Resize(new SKImageInfo(w, h),
                new SKSamplingOptions(SKCubicResampler.Mitchell));
            using var img = SKImage.FromBitmap(scaled);
            using var data = img.Encode(SKEncodedImageFormat.Png, 100);
            imgBytes = data.ToArray();
        }

        var words = new List<WordBox>();
        var tempPath = Path.Combine(Path.GetTempPath(), $"nortadex_tbl_{Guid.NewGuid()}.png");
        // The lease is disposed in finally, so the engine goes back to the pool even when
        // processing throws.
        var lease = GetEnginePool().Rent();
        try
        {
            File.WriteAllBytes(tempPath, imgBytes);
            using var pix = Pix.LoadFromFile(tempPath);
            using var page = lease.Engine.Process(pix, PageSegMode.SparseText);
            using var iter = page.GetIterator();
            iter.Begin();
            do
            {
                // This keeps only iterator positions that start a word.
                if (!iter.IsAtBeginningOf(PageIteratorLevel.Word)) continue;
                var text = iter.GetText(PageIteratorLevel.Word)?.Trim();
                if (string.IsNullOrWhiteSpace(text)) continue;

                if (iter.TryGetBoundingBox(PageIteratorLevel.Word, out var rect))
                {
                    words.Add(new WordBox
                    {
                        Text = text,
                        X = (double)rect.X1 / w,
                        Y = (double)rect.Y1 / h,
                        W = (double)(rect.X2 - rect.X1) / w,
                        H = (double)(rect.Y2 - rect.Y1) / h
                    });
                }
            }
            while (iter.Next(PageIteratorLevel.Word));
        }
        finally
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
            lease.Dispose();
        }

        return words;
    }

    /// <summary>
    /// Extrait le texte exact des mots dont la boîte (coordonnées normalisées) intersecte la zone,
    /// via PdfPig. Pour les PDF à couche texte native, c'est la lecture la plus fiable et la
    /// moins chère.
    /// </summary>
    private static string ExtractZoneNativeText(string pdfPath, int pageNumber,
        double nx, double ny, double nw, double nh)
    {
        try
        {
            using var document = PdfDocument.Open(pdfPath);
            var page = document.GetPage(pageNumber);
            double pw = page.Width, ph = page.Height;

            double left = nx * pw, right = (nx + nw) * pw;
            // PDF user space starts at the bottom left, while ny is measured from the top. For
            // example, ny=0.1, nh=0.05 and ph=842 give bottom≈715.7 and top≈757.8.
            double bottom = (1.0 - ny - nh) * ph, top = (1.0 - ny) * ph; // PDF: Y en bas

            // On restreint d'abord aux lettres dont la boîte intersecte la zone.
            var letters = page.Letters
                .Where(l =>
                {
                    var r = l.GlyphRectangle;
                    return r.Left < right && r.Right > left && r.Bottom < top && r.Top > bottom;
                })
                // Pré-tri ligne par ligne (haut → bas, Bottom arrondi au point) PUIS de gauche
                // à droite : l'ordre interne des lettres d'un PDF n'est pas forcément l'ordre
                // de lecture.
                .OrderBy(l => -Math.Round(l.GlyphRectangle.Bottom, 0))
                .ThenBy(l => l.GlyphRectangle.Left)
                .ToList();
            if (letters.Count == 0) return string.Empty;

            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < letters.Count; i++)
            {
                var cur = letters[i];
                if (i == 0) { sb.Append(cur.Value); continue; }
                var prev = letters[i - 1];
                double yGap = Math.Abs(cur.GlyphRectangle.Bottom - prev.GlyphRectangle.Bottom);
                double xGap = cur.GlyphRectangle.Left - prev.GlyphRectangle.Right;
                // The floor of 1 keeps the thresholds above zero when the reported font size is 0.
                double size = Math.Max(cur.FontSize, 1.0);
                // Changement de ligne OU grand écart horizontal → espace
                if (yGap > size * 0.5 || xGap > size * 0.25) sb.Append(' ');
                sb.Append(cur.Value);
            }
            string text = sb.ToString().Trim();
            // Une zone de montant / n° d'écriture doit contenir des chiffres ; sinon résultat vide.
            return text.Any(char.IsDigit) ? text : string.Empty;
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Ancienne implémentation OCR (rendu + upscale + Windows/Tesseract) — conservée pour
    /// tests A/B.
    /// </summary>
    public async Task<string> ExtractRegionTextLegacyAsync(
        string pdfPath, int pageNumber, double x, double y, double w, double h)
    {
        return await Task.Run(async () =>
        {
            var pdfBase64 = Convert.ToBase64String(File.ReadAllBytes(pdfPath));
            using var fullBitmap = PDFtoImage.Conversion.ToImage(
                pdfBase64,
                page: pageNumber - 1,
                options: new PDFtoImage.RenderOptions(Dpi: 300));

            int cropX = Math.Max(0, (int)(x * fullBitmap.Width));
            int cropY = Math.Max(0, (int)(y * fullBitmap.Height));
            int cropW = Math.Max(1, Math.Min((int)(w * fullBitmap.Width), fullBitmap.Width - cropX));
            int cropH = Math.Max(1, Math.Min((int)(h * fullBitmap.Height), fullBitmap.Height - cropY));

            using var cropped = new SKBitmap(cropW, cropH);
            using (var canvas = new SKCanvas(cropped))
                canvas.DrawBitmap(fullBitmap,
                    new SKRectI(cropX, cropY, cropX + cropW, cropY + cropH),
                    new SKRectI(0, 0, cropW, cropH));

            // Upscale si la zone est petite
            using var scaled = (cropW < 200 || cropH < 200)
                ? cropped.Resize(
                    new SKImageInfo((int)(cropW * Math.Max(200.0 / cropW, 200.0 / cropH)),
                                    (int)(cropH * Math.Max(200.0 / cropW, 200.0 / cropH))),
                    new SKSamplingOptions(SKCubicResampler.Mitchell))
                : cropped;

            // Triple passe parallèle : Windows OCR (moteur natif) + Tesseract couleur + niveaux de gris
            var tWin = WindowsOcrEngine.RecognizeAsync(scaled);
            var tColor = Task.Run(() => TryTesseractOcr(scaled, grayscale: false));
            var tGray = Task.Run(() => TryTesseractOcr(scaled, grayscale: true));
            await Task.WhenAll(tWin, tColor, tGray);
            var winText = tWin.Result?.Trim() ?? string.Empty;
            var colorText = tColor.Result?.Trim() ?? string.Empty;
            var grayText = tGray.Result?.Trim() ?? string.Empty;

            // This returns the longest non-blank result. OrderByDescending is stable, so on a tie
            // the order Windows, colour, grey decides.
            var candidates = new[] { winText, colorText, grayText }
                .OrderByDescending(s => s?.Length ?? 0);
            return candidates.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? string.Empty;
        });
    }
    
    /// <summary>
    /// Tente l'OCR Tesseract sur l'image, avec niveaux de gris optionnel pour les logos couleur.
    /// Utilise le pool d'engines.
    /// Retourne chaîne vide si échoue.
    /// </summary>
    private string TryTesseractOcr(SKBitmap bitmap, bool grayscale)
    {
        var input = bitmap;
        bool inputOwned = false;

        if (grayscale)
        {
            var gray = new SKBitmap(bitmap.Width, bitmap.Height);

            using (var canvas = new SKCanvas(gray))
            {
                var contrastFactor = 1.3f;
                // The offset keeps mid-grey in place while the contrast is stretched. With a
                // factor of 1.3 it is −38.25 of 255, so 127.5 maps to 127.5; Skia reads the
                // offset column in 0..1, hence −0.15.
                var contrastOffset = (1f - contrastFactor) / 2f;
                using var paint = new SKPaint
                {
                    ColorFilter = SKColorFilter.CreateColorMatrix(new float[]
                    {
                        0.299f * contrastFactor, 0.587f * contrastFactor, 0.114f * contrastFactor, 0, contrastOffset,
                        0.299f * contrastFactor, 0.587f * contrastFactor, 0.114f * contrastFactor, 0, contrastOffset,
                        0.299f * contrastFactor, 0.587f * contrastFactor, 0.114f * contrastFactor, 0, contrastOffset,
                        0, 0, 0, 1, 0
                    })
                };
                // Each channel gets the same weighted luminance (0.299/0.587/0.114), scaled by the
                // contrast factor, while alpha is kept.
                canvas.DrawBitmap(bitmap, 0, 0, paint);
            }
            input = gray;
            inputOwned = true;
        }

        var tempPath = Path.Combine(Path.GetTempPath(), $"nortadex_zone_{Guid.NewGuid()}.png");
        using var lease = GetEnginePool().Rent();
        try
        {
            using var image = SKImage.FromBitmap(input);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(tempPath, data.ToArray());
            using var pix = Pix.LoadFromFile(tempPath);
            using var page = lease.Engine.Process(pix, PageSegMode.SingleBlock);
            return page.GetText()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
        finally
        {
            // Only the grey copy made here is disposed. The caller's bitmap belongs to the caller.
            if (inputOwned) input.Dispose();
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    public void Dispose()
    {
        // The orchestrator is only dropped here, while the pool it uses is disposed. Any engine
        // still on lease is then handed back to a disposed pool.
        _orchestratorV2 = null;
        _enginePool?.Dispose();
        _enginePool = null;
    }
}
