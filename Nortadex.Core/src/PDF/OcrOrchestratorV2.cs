/*
 * Runs OCR on a page or zone bitmap by trying preprocessed image variants one at a time, reading
 * each with Tesseract and, for some variant and zone combinations, Windows OCR, then scoring every
 * text result and keeping the best. A page profile decides the first branch: confidently native
 * PDF text is returned as-is; otherwise an ordered variant list comes from the zone profile or the
 * page type. The loop stops early once the best candidate so far is high-confidence for the zone,
 * and the PdfPig text joins as one last candidate. Two entry points share this flow: one returns
 * text with confidence and prefers amount-rich text for Calcul zones, the other returns text only
 * and can collect Tesseract word positions. OcrPreprocessingConfig holds named sets of enabled
 * variants handed to the preprocessing pipeline.
 */
using Microsoft.Extensions.Logging;
using SkiaSharp;
using Tesseract;

namespace Nortadex.Core.PDF
{
    /// <summary>
    /// Every field is readonly and set once in the constructor, so one instance keeps no per-call
    /// state between recognitions.
    /// </summary>
    public sealed class OcrOrchestratorV2
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Tesseract engines are rented from this pool for each run, so any engine variable changed
        /// during a run has to be reset before the lease is released.
        /// </summary>
        private readonly TesseractEnginePool _enginePool;
        private readonly OcrDebugOptions _debug;
        private readonly OcrPreprocessingConfig _prepConfig;

        internal OcrOrchestratorV2(
            ILogger logger,
            TesseractEnginePool enginePool,
            OcrDebugOptions? debug = null,
            OcrPreprocessingConfig? preprocessingConfig = null)
        {
            _logger = logger;
            _enginePool = enginePool;
            // A null debug option falls back to Disabled, so later checks on _debug never need a
            // null test.
            _debug = debug ?? OcrDebugOptions.Disabled;
            // A null preprocessing config falls back to Default, which enables all nine variant
            // types.
            _prepConfig = preprocessingConfig ?? OcrPreprocessingConfig.Default;
        }

        // ---------------------------------------------------------------
        // SCORED API — returns raw text + confidence
        // ---------------------------------------------------------------

        public async Task<(string Text, float Confidence)> RecognizeWithScoreAsync(
            SKBitmap bitmap,
            string pdfPigText = "",
            ZoneOcrProfile? zoneProfile = null)
        {
            // The session id is built only when some debug output is on; a configured
            // SessionPrefix wins, otherwise it is the local time as HHmmss plus the first six GUID
            // characters, e.g. 143205_3f2a9c. Otherwise it stays empty, which both debug savers
            // treat as "do not write".
            string sessionId = _debug.SaveDebugImages || _debug.SaveRawText
                ? _debug.SessionPrefix ?? $"{DateTime.Now:HHmmss}_{Guid.NewGuid().ToString()[..6]}"
                : string.Empty;

            // The native shortcut needs all three conditions: native-text page type, profile
            // confidence of at least 0.9, and non-blank PdfPig text. When it fires, the confidence
            // returned is the profile's, not an OCR score.
            var profile = PageProfileDetector.Analyze(bitmap, pdfPigText);
            if (profile.PageType == PageType.NativePdfText
                && profile.Confidence >= 0.9f
                && !string.IsNullOrWhiteSpace(pdfPigText))
            {
                return (pdfPigText, profile.Confidence);
            }

            // Deskewing is requested only for pages classified as degraded scans.
            bool deskew = profile.PageType == PageType.DegradedScan;
            var targetVariants = SelectTargetVariants(profile, zoneProfile);
            // With no zone profile the whitelist is empty, and RunTesseractAsync then leaves the
            // engine's whitelist untouched.
            string whitelist = zoneProfile.HasValue ? ZoneOcrWhitelists.For(zoneProfile.Value) : "";

            var candidates = new List<ScoredOcrResult>();

            foreach (var variantType in targetVariants)
            {
                // using var disposes each variant at the end of its iteration, so at most one
                // preprocessed bitmap is held at a time.
                using var variant = GenerateVariant(bitmap, variantType, deskew);
                if (variant == null) continue;

                if (_debug.SaveDebugImages && !string.IsNullOrEmpty(sessionId))
                    SaveDebugImage(variant.Bitmap, sessionId, variant.VariantName.ToString());

                var results = await RunVariantAsync(variant, zoneProfile, whitelist, sessionId);
                candidates.AddRange(results);

                // The early-exit test looks at the best of every candidate gathered so far,
                // including earlier variants, not only the results from this variant.
                var best = OcrResultScorer.SelectBest(candidates);
                if (best != null && OcrResultScorer.IsHighConfidenceForProfile(best.Score, zoneProfile))
                {
                    _logger.LogDebug("OcrOrchestratorV2 — early exit [{Engine}/{Variant}] score={Score:F1}",
                        best.Engine, best.VariantName, best.Score);
                    break;
                }
            }

            // PdfPig text is added only after the loop, so it can never trigger the early exit but
            // still competes in the final selection.
            if (!string.IsNullOrWhiteSpace(pdfPigText))
                candidates.Add(OcrResultScorer.Score(new OcrResult { Engine = "PdfPig", VariantName = "Native", RawText = pdfPigText }));

            foreach (var c in candidates)
                _logger.LogDebug("  [{Engine}/{Variant}] score={Score:F1} conf={Conf:P0} — {Breakdown}",
                    c.Engine, c.VariantName, c.Score, c.Confidence, LogBreakdown(c));

            // For Calcul zones the winner is chosen by how many amount lines it holds rather than
            // by the general score alone.
            var bestResult = zoneProfile == ZoneOcrProfile.Calcul
                ? SelectBestForAmounts(candidates)
                : OcrResultScorer.SelectBest(candidates);

            // Reached when no variant produced non-blank text and there was no PdfPig text to fall
            // back on.
            if (bestResult == null)
                return (string.Empty, 0f);

            _logger.LogDebug("OcrOrchestratorV2 — sélectionné [{Engine}/{Variant}] score={Score:F1} conf={Conf:P0} ({Len} car.)",
                bestResult.Engine, bestResult.VariantName, bestResult.Score, bestResult.Confidence, bestResult.RawText.Length);

            // The returned confidence is the scored result's own confidence, unlike the native
            // shortcut, which returns the profile confidence.
            return (bestResult.RawText, bestResult.Confidence);
        }

        // ---------------------------------------------------------------
        // LEGACY API — preserved for backward compat
        // ---------------------------------------------------------------

        public async Task<string> RecognizeAsync(
            SKBitmap bitmap, string pdfPigText = "", ZoneOcrProfile? zoneProfile = null,
            List<WordPosition>? wordsSink = null)
        {
            // Same session-id rule as the scored API: empty unless debug images or raw text are
            // enabled.
            string sessionId = _debug.SaveDebugImages || _debug.SaveRawText
                ? _debug.SessionPrefix ?? $"{DateTime.Now:HHmmss}_{Guid.NewGuid().ToString()[..6]}"
                : string.Empty;

            var profile = PageProfileDetector.Analyze(bitmap, pdfPigText);
            _logger.LogDebug("OcrOrchestratorV2 — profil: {Type} conf={Conf:F2} indicators={Ind}",
                profile.PageType, profile.Confidence,
                string.Join(", ", profile.Indicators.Select(kv => kv.Key + "=" + kv.Value)));

            // Same three-part native shortcut as RecognizeWithScoreAsync, with only the text
            // returned.
            if (profile.PageType == PageType.NativePdfText
                && profile.Confidence >= 0.9f
                && !string.IsNullOrWhiteSpace(pdfPigText))
            {
                _logger.LogDebug("OcrOrchestratorV2 — texte natif retourné directement ({Len} car.)", pdfPigText.Length);
                return pdfPigText;
            }

            bool deskew = profile.PageType == PageType.DegradedScan;
            var targetVariants = SelectTargetVariants(profile, zoneProfile);
            _logger.LogDebug("OcrOrchestratorV2 — variantes cibles : {V}",
                string.Join(", ", targetVariants));

            string whitelist = zoneProfile.HasValue ? ZoneOcrWhitelists.For(zoneProfile.Value) : "";

            var candidates = new List<ScoredOcrResult>();

            foreach (var variantType in targetVariants)
            {
                using var variant = GenerateVariant(bitmap, variantType, deskew);
                if (variant == null) continue;

                if (_debug.SaveDebugImages && !string.IsNullOrEmpty(sessionId))
                    SaveDebugImage(variant.Bitmap, sessionId, variant.VariantName.ToString());

                // wordsSink is passed to every Tesseract run, but RunTesseractAsync fills it only
                // while it is empty, so it ends up holding the words of the first Tesseract run
                // that reaches the fill step, whatever candidate finally wins.
                var results = await RunVariantAsync(variant, zoneProfile, whitelist, sessionId, wordsSink);
                candidates.AddRange(results);

                var best = OcrResultScorer.SelectBest(candidates);
                if (best != null && OcrResultScorer.IsHighConfidenceForProfile(best.Score, zoneProfile))
                {
                    _logger.LogDebug("OcrOrchestratorV2 — early exit [{Engine}/{Variant}] score={Score:F1} conf={Conf:P0}",
                        best.Engine, best.VariantName, best.Score, best.Confidence);
                    break;
                }
            }

            if (!string.IsNullOrWhiteSpace(pdfPigText))
            {
                var pdfPigResult = new OcrResult { Engine = "PdfPig", VariantName = "Native", RawText = pdfPigText };
                candidates.Add(OcrResultScorer.Score(pdfPigResult));
            }

            foreach (var c in candidates)
                _logger.LogDebug("  [{Engine}/{Variant}] score={Score:F1} — {Breakdown}",
                    c.Engine, c.VariantName, c.Score,
                    LogBreakdown(c));

            // This entry point uses the general scorer for every zone profile, Calcul included.
            var bestResult = OcrResultScorer.SelectBest(candidates);

            if (bestResult == null)
            {
                _logger.LogDebug("OcrOrchestratorV2 — aucun résultat exploitable.");
                // An empty string stands for "nothing recognised", so callers cannot tell it apart
                // from a blank page.
                return string.Empty;
            }

            _logger.LogDebug("OcrOrchestratorV2 — sélectionné [{Engine}/{Variant}] score={Score:F1} conf={Conf:P0} ({Len} car.)",
                bestResult.Engine, bestResult.VariantName, bestResult.Score, bestResult.Confidence, bestResult.RawText.Length);

            return bestResult.RawText;
        }

        /// <summary>
        /// Orders by amount-line count, then by the share of lines that hold amounts, then by
        /// score. For example, a candidate with 5 amount lines and score 60 beats one with 3 lines
        /// and score 90; only on equal counts does the ratio decide. Returns null only for an empty
        /// list.
        /// </summary>
        private ScoredOcrResult? SelectBestForAmounts(List<ScoredOcrResult> candidates)
        {
            if (candidates.Count == 0) return null;

            var best = candidates
                .OrderByDescending(c => AmountLineFilter.CountAmountLines(c.RawText))
                .ThenByDescending(c => AmountLineFilter.AmountLineRatio(c.RawText))
                .ThenByDescending(c => c.Score)
                .First();

            _logger.LogDebug(
                "OcrOrchestratorV2 — Calcul : [{Engine}/{Variant}] retenu ({Lines} montants, {Ratio:P0} de lignes utiles)",
                best.Engine, best.VariantName,
                AmountLineFilter.CountAmountLines(best.RawText),
                AmountLineFilter.AmountLineRatio(best.RawText));

            return best;
        }

        /// <summary>
        /// Asks the pipeline for exactly one variant type with the configured preprocessing
        /// settings and uses only the first element; an empty result gives null, and the caller
        /// skips that type.
        /// </summary>
        private ImageVariant? GenerateVariant(SKBitmap bitmap, VariantType type, bool deskew)
        {
            var variants = ImagePreprocessingPipeline.GenerateVariants(bitmap, deskew, _prepConfig, [type]);
            return variants.Count > 0 ? variants[0] : null;
        }

        /// <summary>
        /// A zone profile takes precedence over the page type. Order matters because of the early
        /// exit: the list is tried front to back, so the first entries run most often. Number, Date
        /// and Calcul share one list; any zone profile not listed gets the widest list, which alone
        /// includes ColorInk. NativePdfText reaches this only when the shortcut did not fire, and
        /// then gets just Original.
        /// </summary>
        private static VariantType[] SelectTargetVariants(PageProfile profile, ZoneOcrProfile? zoneProfile)
        {
            if (zoneProfile.HasValue)
            {
                return zoneProfile.Value switch
                {
                    ZoneOcrProfile.Number   => [VariantType.Original, VariantType.LocalAdaptive, VariantType.AdaptiveBW, VariantType.GrayscaleContrast],
                    ZoneOcrProfile.Date     => [VariantType.Original, VariantType.LocalAdaptive, VariantType.AdaptiveBW, VariantType.GrayscaleContrast],
                    ZoneOcrProfile.InvoiceNumber => [VariantType.Original, VariantType.GrayscaleContrast, VariantType.LocalAdaptive],
                    ZoneOcrProfile.Calcul   => [VariantType.Original, VariantType.LocalAdaptive, VariantType.AdaptiveBW, VariantType.GrayscaleContrast],
                    ZoneOcrProfile.TableCell => [VariantType.Original, VariantType.LocalAdaptive, VariantType.MorphClean, VariantType.AdaptiveBW],
                    _                       => [VariantType.Original, VariantType.GrayscaleContrast, VariantType.LocalAdaptive, VariantType.AdaptiveBW, VariantType.ColorInk],
                };
            }

            return profile.PageType switch
            {
                PageType.NativePdfText  => [VariantType.Original],
                PageType.CleanScan      => [VariantType.Original, VariantType.GrayscaleContrast, VariantType.LocalAdaptive, VariantType.AdaptiveBW],
                PageType.DegradedScan   => [VariantType.MorphClean, VariantType.DenoiseSharp, VariantType.LocalAdaptive, VariantType.Deskew, VariantType.HighContrast],
                PageType.PhotoLike      => [VariantType.Original, VariantType.GrayscaleContrast, VariantType.DenoiseSharp, VariantType.LocalAdaptive],
                _                       => [VariantType.Original, VariantType.GrayscaleContrast],
            };
        }

        /// <summary>
        /// Returns zero, one or two scored results for one variant: Tesseract always runs, and
        /// Windows OCR joins only for selected zone and variant combinations.
        /// </summary>
        private async Task<List<ScoredOcrResult>> RunVariantAsync(
            ImageVariant variant,
            ZoneOcrProfile? zoneProfile,
            string whitelist,
            string sessionId,
            List<WordPosition>? wordsSink = null)
        {
            var results = new List<ScoredOcrResult>();

            // Both halves must hold: the zone profile is absent or one of Calcul, Text, Number,
            // Date or TableCell, and the variant is Original, GrayscaleContrast, DenoiseSharp or
            // LocalAdaptive. InvoiceNumber zones therefore always run Tesseract alone.
            bool runWindowsOcr = (!zoneProfile.HasValue || zoneProfile.Value == ZoneOcrProfile.Calcul
                || zoneProfile.Value == ZoneOcrProfile.Text
                || zoneProfile.Value == ZoneOcrProfile.Number
                || zoneProfile.Value == ZoneOcrProfile.Date
                || zoneProfile.Value == ZoneOcrProfile.TableCell)
                && (variant.VariantName == VariantType.Original
                    || variant.VariantName == VariantType.GrayscaleContrast
                    || variant.VariantName == VariantType.DenoiseSharp
                    || variant.VariantName == VariantType.LocalAdaptive);

            if (runWindowsOcr)
            {
                var winTask = RunWindowsOcr(variant.Bitmap, variant.VariantName.ToString(), sessionId);
                var tessTask = RunTesseractAsync(variant.Bitmap, variant.VariantName.ToString(),
                    GetPageSegMode(variant.VariantName), whitelist, sessionId, wordsSink);

                // The two engines run concurrently. Both helpers catch their own exceptions and
                // return null, so WhenAll does not throw here and reading Result afterwards does
                // not block.
                await Task.WhenAll(winTask, tessTask);

                if (winTask.Result != null) results.Add(winTask.Result);
                if (tessTask.Result != null) results.Add(tessTask.Result);
            }
            else
            {
                var tessResult = await RunTesseractAsync(variant.Bitmap, variant.VariantName.ToString(),
                    GetPageSegMode(variant.VariantName), whitelist, sessionId, wordsSink);
                if (tessResult != null) results.Add(tessResult);
            }

            return results;
        }

        /// <summary>
        /// AdaptiveBW output is read as one uniform text block; every other variant lets Tesseract
        /// detect the layout.
        /// </summary>
        private static PageSegMode GetPageSegMode(VariantType variantName)
        {
            return variantName switch
            {
                VariantType.AdaptiveBW => PageSegMode.SingleBlock,
                _ => PageSegMode.Auto,
            };
        }

        private async Task<ScoredOcrResult?> RunWindowsOcr(SKBitmap bmp, string variantName, string sessionId)
        {
            try
            {
                // Word boxes are requested first because composing text from positioned boxes lets
                // ZoneTextComposer rebuild the line order itself.
                var boxes = await WindowsOcrEngine.RecognizeWithWordsAsync(bmp);

                // Box dumping is opt-in through the NORTADEX_OCR_BOXES environment variable set to
                // "1"; boxes are logged top to bottom, then left to right, and Math.Max keeps the
                // per-character width from dividing by zero on empty text.
                if (boxes.Count > 0 && Environment.GetEnvironmentVariable("NORTADEX_OCR_BOXES") == "1")
                {
                    foreach (var w in boxes.OrderBy(b => b.Y).ThenBy(b => b.X))
                        _logger.LogDebug("[BOXES] \"{T}\" x={X:F4} y={Y:F4} w={W:F4} h={H:F4} charW={C:F4}",
                            w.Text, w.X, w.Y, w.W, w.H, w.W / Math.Max(1, w.Text.Length));
                }

                // Falls back to the engine's plain-text recognition only when no word boxes came
                // back.
                var rawText = boxes.Count > 0
                    ? ZoneTextComposer.ComposeFromBoxes(boxes.Select(w => new ZoneTextComposer.Box(w.Text, w.X, w.Y, w.W, w.H)))
                    : await WindowsOcrEngine.RecognizeAsync(bmp);

                // Blank output counts as no result, so an empty candidate never enters scoring.
                if (string.IsNullOrWhiteSpace(rawText)) return null;
                rawText = rawText.Trim();
                SaveDebugText(rawText, sessionId, "WindowsOcr", variantName);
                return OcrResultScorer.Score(new OcrResult { Engine = "WindowsOcr", VariantName = variantName, RawText = rawText });
            }
            catch (Exception ex)
            {
                // Any failure, including the engine being unavailable, is logged at debug level
                // and turned into a null result, so one engine failing does not stop the other or
                // the variant loop.
                _logger.LogDebug("WindowsOcr/{Variant} — échec : {Msg}", variantName, ex.Message);
                return null;
            }
        }

        private async Task<ScoredOcrResult?> RunTesseractAsync(
            SKBitmap bmp, string variantName, PageSegMode psm,
            string whitelist = "", string sessionId = "", List<WordPosition>? wordsSink = null)
        {
            // A GUID in the file name keeps concurrent runs from overwriting each other's
            // temporary image.
            string tempPath = Path.Combine(Path.GetTempPath(), $"nortadex_orch_{Guid.NewGuid()}.png");
            try
            {
                using var img = SKImage.FromBitmap(bmp);
                using var data = img.Encode(SKEncodedImageFormat.Png, 100);
                // The bitmap goes through a PNG file because the Tesseract image is loaded from a
                // path with Pix.LoadFromFile.
                File.WriteAllBytes(tempPath, data.ToArray());

                using var lease = await _enginePool.RentAsync();
                bool useWhitelist = !string.IsNullOrEmpty(whitelist);

                // The whitelist is set on the rented engine only for this run; the inner finally
                // clears it again so the next renter of the same engine does not inherit it.
                if (useWhitelist)
                    lease.Engine.SetVariable("tessedit_char_whitelist", whitelist);

                try
                {
                    using var pix = Pix.LoadFromFile(tempPath);
                    using var page = lease.Engine.Process(pix, psm);
                    var rawText = page.GetText()?.Trim() ?? string.Empty;

                    // Words are extracted before the blank-text check, so the sink can be filled
                    // even when this run then returns null; positions are computed against the
                    // source bitmap's width and height.
                    if (wordsSink != null && wordsSink.Count == 0)
                        wordsSink.AddRange(OcrProcessor.ExtractWords(page, bmp.Width, bmp.Height));

                    if (string.IsNullOrWhiteSpace(rawText)) return null;
                    SaveDebugText(rawText, sessionId, "Tesseract", variantName);
                    return OcrResultScorer.Score(new OcrResult { Engine = "Tesseract", VariantName = variantName, RawText = rawText });
                }
                finally
                {
                    // Runs on success, blank text or exception, and before the lease is disposed
                    // at the end of the enclosing block.
                    if (useWhitelist)
                        lease.Engine.SetVariable("tessedit_char_whitelist", "");
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Tesseract/{Variant} — échec : {Msg}", variantName, ex.Message);
                return null;
            }
            finally
            {
                // The temporary file is removed on every path; a failed delete is ignored so
                // cleanup never replaces the real result or error.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Repeats the caller's flag and session check so the method is harmless if called
        /// directly. Files are named session_variant.png, so a fixed SessionPrefix makes later
        /// calls overwrite earlier images of the same variant.
        /// </summary>
        private void SaveDebugImage(SKBitmap bmp, string sessionId, string variantName)
        {
            if (!_debug.SaveDebugImages || string.IsNullOrEmpty(sessionId)) return;
            try
            {
                Directory.CreateDirectory(_debug.OutputFolder);
                var path = Path.Combine(_debug.OutputFolder, $"{sessionId}_{variantName}.png");
                using var img = SKImage.FromBitmap(bmp);
                using var data = img.Encode(SKEncodedImageFormat.Png, 100);
                File.WriteAllBytes(path, data.ToArray());
                _logger.LogDebug("Debug image saved: {Path}", path);
            }
            catch (Exception ex) { _logger.LogDebug("Impossible de sauvegarder l'image debug : {Msg}", ex.Message); }
        }

        /// <summary>
        /// Writes UTF-8 text named session_engine_variant.txt; as with images, a reused session id
        /// overwrites files for the same engine and variant.
        /// </summary>
        private void SaveDebugText(string text, string? sessionId, string engine, string variantName)
        {
            if (!_debug.SaveRawText || string.IsNullOrEmpty(sessionId)) return;
            try
            {
                Directory.CreateDirectory(_debug.OutputFolder);
                var path = Path.Combine(_debug.OutputFolder, $"{sessionId}_{engine}_{variantName}.txt");
                File.WriteAllText(path, text, System.Text.Encoding.UTF8);
            }
            catch (Exception ex) { _logger.LogDebug("Impossible de sauvegarder le texte debug : {Msg}", ex.Message); }
        }

        /// <summary>
        /// Renders the score breakdown as key=value pairs with one decimal, e.g. "length=12.0,
        /// dict=8.5", and prints "(null)" for a missing result.
        /// </summary>
        private static string LogBreakdown(ScoredOcrResult? r)
        {
            if (r == null) return "(null)";
            return string.Join(", ", r.ScoreBreakdown.Select(kv => $"{kv.Key}={kv.Value:F1}"));
        }
    }

    // ---------------------------------------------------------------
    // Preprocessing configuration — prevents running all 9 variants.
    // ---------------------------------------------------------------

    public sealed class OcrPreprocessingConfig
    {
        /// <summary>Toggle individual preprocessing variants on/off.</summary>
        public IReadOnlySet<VariantType> EnabledVariants { get; init; } =
            new HashSet<VariantType>
            {
                VariantType.Original, VariantType.GrayscaleContrast, VariantType.AdaptiveBW,
                VariantType.DenoiseSharp, VariantType.Deskew, VariantType.LocalAdaptive,
                VariantType.MorphClean, VariantType.HighContrast, VariantType.ColorInk
            };

        /// <summary>Max image dimension for preprocessing (upscale cap). Keep at 2400 for precision.</summary>
        public int MaxImageDimension { get; init; } = 2400;

        /// <summary>
        /// Membership test on the enabled set. Default and Full list the same nine types as the
        /// property initializer, Fast keeps only Original and GrayscaleContrast, and Zone and
        /// DegradedScan each enable five.
        /// </summary>
        public bool IsEnabled(VariantType variant) => EnabledVariants.Contains(variant);

        /// <summary>All variants (default behaviour).</summary>
        public static readonly OcrPreprocessingConfig Default = new()
        {
            EnabledVariants = new HashSet<VariantType>
            {
                VariantType.Original, VariantType.GrayscaleContrast, VariantType.AdaptiveBW,
                VariantType.DenoiseSharp, VariantType.Deskew, VariantType.LocalAdaptive,
                VariantType.MorphClean, VariantType.HighContrast, VariantType.ColorInk
            }
        };

        /// <summary>Only the two fastest variants — for batch/high-throughput scenarios.</summary>
        public static readonly OcrPreprocessingConfig Fast = new()
        {
            EnabledVariants = new HashSet<VariantType>
            {
                VariantType.Original, VariantType.GrayscaleContrast
            }
        };

        /// <summary>All variants.</summary>
        public static readonly OcrPreprocessingConfig Full = new()
        {
            EnabledVariants = new HashSet<VariantType>
            {
                VariantType.Original, VariantType.GrayscaleContrast, VariantType.AdaptiveBW,
                VariantType.DenoiseSharp, VariantType.Deskew, VariantType.LocalAdaptive,
                VariantType.MorphClean, VariantType.HighContrast, VariantType.ColorInk
            }
        };

        /// <summary>Optimised for small or low-resolution zones (amount, IBAN, etc.).</summary>
        public static readonly OcrPreprocessingConfig Zone = new()
        {
            EnabledVariants = new HashSet<VariantType>
            {
                VariantType.Original, VariantType.GrayscaleContrast,
                VariantType.AdaptiveBW, VariantType.LocalAdaptive, VariantType.DenoiseSharp
            }
        };

        /// <summary>For degraded scans — classic binarization often FAILS on washed-out prints/ink-bleed.</summary>
        public static readonly OcrPreprocessingConfig DegradedScan = new()
        {
            EnabledVariants = new HashSet<VariantType>
            {
                VariantType.DenoiseSharp, VariantType.MorphClean,
                VariantType.LocalAdaptive,
                VariantType.Deskew, VariantType.HighContrast
            }
        };
    }
}
