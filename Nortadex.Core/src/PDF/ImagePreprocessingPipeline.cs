/*
 * Builds preprocessed copies of one page bitmap for OCR, and each variant is made independently
 * from the caller's source. GenerateVariants decides for each variant whether it runs. It then
 * caps the source size, applies one filter chain, times the work and records the step names. A
 * variant whose construction throws is silently left out by TryAdd. The filters write luminance
 * equally into R, G and B, so later stages read only the Red channel. Skew detection scores trial
 * rotations by how strongly dark pixels cluster into rows.
 */
using SkiaSharp;

namespace Nortadex.Core.PDF;

public static class ImagePreprocessingPipeline
{
    /// <summary>
    /// Longest-side limit in pixels that Cap uses when no config supplies one.
    /// </summary>
    private const int DefaultMaxDimension = 2400;

    /// <summary>
    /// Returns variants in a fixed order: Original, GrayscaleContrast, AdaptiveBW, DenoiseSharp,
    /// ColorInk, Deskew, LocalAdaptive, MorphClean, HighContrast. Any variant that is disabled or
    /// fails is skipped, so the list can be shorter than expected or empty. The source is only read
    /// and is not disposed here; each returned Bitmap is a new object this method does not dispose.
    /// </summary>
    public static List<ImageVariant> GenerateVariants(
        SKBitmap source,
        bool includeDeskew = true,
        OcrPreprocessingConfig? config = null,
        VariantType[]? only = null)
    {
        var maxDim = config?.MaxImageDimension ?? DefaultMaxDimension;
        var list = new List<ImageVariant>();

        // A variant runs only if the config is absent or enables it, and `only` is absent or
        // contains it; an empty `only` array therefore yields no variants from this check.
        bool shouldRun(VariantType type) =>
            (config == null || config.IsEnabled(type))
            && (only == null || Array.IndexOf(only, type) >= 0);

        if (shouldRun(VariantType.Original))
        {
            TryAdd(list, () =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Cap returns a new bitmap, so the Original variant does not share the caller's
                // source object.
                var bmp = Cap(source, maxDim);
                sw.Stop();
                return new ImageVariant
                {
                    VariantName = VariantType.Original,
                    Bitmap = bmp,
                    AppliedSteps = new[] { "Cap" },
                    ProcessingMs = sw.ElapsedMilliseconds
                };
            });
        }

        if (shouldRun(VariantType.GrayscaleContrast))
        {
            TryAdd(list, () =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The timing covers the cap as well as the filter. The capped intermediate is
                // disposed in finally even when the filter throws, and the exception then reaches
                // TryAdd.
                var capped = Cap(source, maxDim);
                SKBitmap bmp;
                try { bmp = GrayscaleContrast(capped, contrast: 1.4f, brightnessOffset: -10f); }
                finally { capped.Dispose(); }
                sw.Stop();
                return new ImageVariant
                {
                    VariantName = VariantType.GrayscaleContrast,
                    Bitmap = bmp,
                    AppliedSteps = new[] { "Cap", "GrayscaleContrast(1.4,-10)" },
                    ProcessingMs = sw.ElapsedMilliseconds
                };
            });
        }

        if (shouldRun(VariantType.AdaptiveBW))
        {
            TryAdd(list, () =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var capped = Cap(source, maxDim);
                SKBitmap bmp;
                try { bmp = AdaptiveBW(capped); }
                finally { capped.Dispose(); }
                sw.Stop();
                return new ImageVariant
                {
                    VariantName = VariantType.AdaptiveBW,
                    Bitmap = bmp,
                    AppliedSteps = new[] { "Cap", "AdaptiveBW(Otsu)" },
                    ProcessingMs = sw.ElapsedMilliseconds
                };
            });
        }

        if (shouldRun(VariantType.DenoiseSharp))
        {
            TryAdd(list, () =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var capped = Cap(source, maxDim);
                SKBitmap bmp;
                try { bmp = DenoiseSharp(capped); }
                finally { capped.Dispose(); }
                sw.Stop();
                return new ImageVariant
                {
                    VariantName = VariantType.DenoiseSharp,
                    Bitmap = bmp,
                    AppliedSteps = new[] { "Cap", "DenoiseSharp" },
                    ProcessingMs = sw.ElapsedMilliseconds
                };
            });
        }

        if (shouldRun(VariantType.ColorInk))
        {
            TryAdd(list, () =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var capped = Cap(source, maxDim);
                SKBitmap bmp;
                // The step list names both isolation and a wide deskew because ColorInk does both
                // in one call.
                try { bmp = ColorInk(capped); }
                finally { capped.Dispose(); }
                sw.Stop();
                return new ImageVariant
                {
                    VariantName = VariantType.ColorInk,
                    Bitmap = bmp,
                    AppliedSteps = new[] { "Cap", "IsolateColorInk", "DeskewWide" },
                    ProcessingMs = sw.ElapsedMilliseconds
                };
            });
        }

        // Deskew is gated differently. With a config, only its IsEnabled decides; without one,
        // includeDeskew decides, whereas the other variants run by default when config is null.
        if ((config?.IsEnabled(VariantType.Deskew) ?? includeDeskew) &&
            (only == null || Array.IndexOf(only, VariantType.Deskew) >= 0))
        {
            TryAdd(list, () =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var capped = Cap(source, maxDim);
                SKBitmap bmp;
                try { bmp = Deskew(capped); }
                finally { capped.Dispose(); }
                sw.Stop();
                return new ImageVariant
                {
                    VariantName = VariantType.Deskew,
                    Bitmap = bmp,
                    AppliedSteps = new[] { "Cap", "Deskew" },
                    ProcessingMs = sw.ElapsedMilliseconds
                };
            });
        }

        if (shouldRun(VariantType.LocalAdaptive))
        {
            TryAdd(list, () =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var capped = Cap(source, maxDim);
                SKBitmap bmp;
                // blockSize 32 makes the window reach 16 pixels each way, which is 33×33 away from
                // the edges.
                try { bmp = LocalAdaptiveThreshold(capped, blockSize: 32, offset: 8); }
                finally { capped.Dispose(); }
                sw.Stop();
                return new ImageVariant
                {
                    VariantName = VariantType.LocalAdaptive,
                    Bitmap = bmp,
                    AppliedSteps = new[] { "Cap", "LocalAdaptive(32,8)" },
                    ProcessingMs = sw.ElapsedMilliseconds
                };
            });
        }

        if (shouldRun(VariantType.MorphClean))
        {
            TryAdd(list, () =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var capped = Cap(source, maxDim);
                SKBitmap bmp;
                try { bmp = MorphClean(capped); }
                finally { capped.Dispose(); }
                sw.Stop();
                return new ImageVariant
                {
                    VariantName = VariantType.MorphClean,
                    Bitmap = bmp,
                    AppliedSteps = new[] { "Cap", "MorphClean" },
                    ProcessingMs = sw.ElapsedMilliseconds
                };
            });
        }

        if (shouldRun(VariantType.HighContrast))
        {
            TryAdd(list, () =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var capped = Cap(source, maxDim);
                SKBitmap bmp;
                // Steeper gain and darker shift than the GrayscaleContrast variant: mid-gray 128
                // maps to 128×1.9 + ((1−1.9)/2×255 − 30) = 243.2 − 144.75 ≈ 98.
                try { bmp = GrayscaleContrast(capped, contrast: 1.9f, brightnessOffset: -30f); }
                finally { capped.Dispose(); }
                sw.Stop();
                return new ImageVariant
                {
                    VariantName = VariantType.HighContrast,
                    Bitmap = bmp,
                    AppliedSteps = new[] { "Cap", "HighContrast(1.9,-30)" },
                    ProcessingMs = sw.ElapsedMilliseconds
                };
            });
        }

        return list;
    }

    /// <summary>
    /// Pads every side with a white margin, so width and height each grow by twice borderPx: a
    /// 100×50 bitmap with the default 12 becomes 124×74. The source is drawn unscaled and is not
    /// disposed.
    /// </summary>
    public static SKBitmap AddBorder(SKBitmap src, int borderPx = 12)
    {
        var bordered = new SKBitmap(src.Width + borderPx * 2, src.Height + borderPx * 2, isOpaque: false);
        using var c = new SKCanvas(bordered);
        c.Clear(SKColors.White);
        c.DrawBitmap(src, borderPx, borderPx);
        return bordered;
    }

    /// <summary>
    /// Runs one variant factory and keeps its result only when both the variant and its Bitmap are
    /// non-null. Any exception is swallowed, so one failing filter does not stop the remaining
    /// variants.
    /// </summary>
    private static void TryAdd(List<ImageVariant> list, Func<ImageVariant> factory)
    {
        try
        {
            var v = factory();
            if (v?.Bitmap != null)
                list.Add(v);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns a new bitmap: a copy when both sides fit, otherwise a proportional downscale whose
    /// limiting side lands on maxDim. For example, 4800×1200 with 2400 gives scale min(0.5, 2) =
    /// 0.5 and a 2400×600 result; sizes are truncated, not rounded.
    /// </summary>
    private static SKBitmap Cap(SKBitmap src, int maxDim = DefaultMaxDimension)
    {
        if (src.Width <= maxDim && src.Height <= maxDim) return src.Copy();
        var scale = Math.Min((float)maxDim / src.Width, (float)maxDim / src.Height);
        var w = (int)(src.Width * scale);
        var h = (int)(src.Height * scale);
        // If Resize yields null, a full-size copy is returned without the cap applied.
        return src.Resize(new SKImageInfo(w, h), new SKSamplingOptions(SKCubicResampler.Mitchell)) ?? src.Copy();
    }

    /// <summary>
    /// Converts to luminance grayscale and applies contrast around mid-gray in one color-matrix
    /// pass. Each of R, G and B becomes (0.299R + 0.587G + 0.114B)·contrast plus the offset, and
    /// alpha passes through. With contrast 1 and offset 0 the result is plain grayscale, which the
    /// thresholding helpers rely on.
    /// </summary>
    private static SKBitmap GrayscaleContrast(SKBitmap src, float contrast, float brightnessOffset)
    {
        float c = contrast;
        // Offset that keeps mid-gray fixed under the contrast gain, plus the brightness shift:
        // contrast 1.4 and offset -10 give (1-1.4)/2*255-10 = -61. Skia reads the offset column
        // in 0..1, so the level is divided by 255.
        float b = ((1f - c) / 2f * 255f + brightnessOffset) / 255f;
        float r = 0.299f, g = 0.587f, blue = 0.114f;
        // Rows give the R, G, B and A outputs; columns weight the R, G, B and A inputs, then add
        // the constant.
        var matrix = new float[]
        {
            r*c,   g*c,   blue*c, 0, b,
            r*c,   g*c,   blue*c, 0, b,
            r*c,   g*c,   blue*c, 0, b,
            0,     0,     0,    1, 0
        };

        var dest = new SKBitmap(src.Width, src.Height, isOpaque: false);
        using var canvas = new SKCanvas(dest);
        using var paint = new SKPaint { ColorFilter = SKColorFilter.CreateColorMatrix(matrix) };
        canvas.DrawBitmap(src, 0, 0, paint);
        return dest;
    }

    /// <summary>
    /// Global binarization: every pixel becomes pure black or white against one Otsu threshold for
    /// the whole image. Only Red is read, since the grayscale pass makes all channels equal. The
    /// output is fully opaque.
    /// </summary>
    private static SKBitmap AdaptiveBW(SKBitmap src)
    {
        using var gray = GrayscaleContrast(src, 1f, 0f);
        var px = gray.Pixels;
        // Otsu's dark class includes the threshold itself, so pixels above it become white and
        // the rest black.
        byte threshold = OtsuThreshold(gray);
        var result = new SKColor[px.Length];
        for (int i = 0; i < px.Length; i++)
        {
            byte v = px[i].Red > threshold ? (byte)255 : (byte)0;
            result[i] = new SKColor(v, v, v, 255);
        }
        return new SKBitmap(src.Width, src.Height, isOpaque: false) { Pixels = result };
    }

    /// <summary>
    /// Picks the threshold that maximises the between-class variance wB·wF·(mB−mF)² over the
    /// Red-channel histogram, where the dark class holds values up to and including t. The strict
    /// comparison keeps the lowest t on ties. When every pixel has the same value, the loop breaks
    /// at that value before recording any variance, so the default 128 stays: an all-200 image
    /// yields 128 and turns entirely white.
    /// </summary>
    private static byte OtsuThreshold(SKBitmap grayBmp)
    {
        var hist = new int[256];
        var px = grayBmp.Pixels;
        foreach (var p in px) hist[p.Red]++;
        int total = px.Length;
        // An empty bitmap has no histogram to split, so the midpoint is returned.
        if (total == 0) return 128;

        float sum = 0;
        for (int t = 0; t < 256; t++) sum += t * hist[t];

        float sumB = 0;
        int wB = 0;
        float maxVar = 0;
        byte threshold = 128;
        for (int t = 0; t < 256; t++)
        {
            wB += hist[t];
            // Leading empty bins are skipped because the dark class has no mean yet.
            if (wB == 0) continue;
            int wF = total - wB;
            // Once the bright class is empty, no later t can split the pixels, so the scan ends.
            if (wF == 0) break;
            sumB += t * hist[t];
            float mB = sumB / wB;
            float mF = (sum - sumB) / wF;
            float diff = mB - mF;
            float var = (float)wB * wF * diff * diff;
            if (var > maxVar) { maxVar = var; threshold = (byte)t; }
        }
        return threshold;
    }

    /// <summary>
    /// Applies a light blur, an unsharp mask, then mild contrast. The mask adds back 0.8 times the
    /// difference from the blurred copy, so an edge pixel of 100 beside a blurred value of 120
    /// drops to 100 + 0.8·(−20) = 84.
    /// </summary>
    private static SKBitmap DenoiseSharp(SKBitmap src)
    {
        using var blurred = BlurBitmap(src, sigma: 0.8f);
        using var sharp = UnsharpMask(src, blurred, amount: 0.8f);
        return GrayscaleContrast(sharp, contrast: 1.2f, brightnessOffset: -5f);
    }

    /// <summary>
    /// Gaussian blur through a Skia image filter, drawn onto a bitmap of the same size as the
    /// source.
    /// </summary>
    private static SKBitmap BlurBitmap(SKBitmap src, float sigma)
    {
        var dest = new SKBitmap(src.Width, src.Height, isOpaque: false);
        using var c = new SKCanvas(dest);
        using var paint = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(sigma, sigma) };
        c.DrawBitmap(src, 0, 0, paint);
        return dest;
    }

    /// <summary>
    /// Expects src and blurred to have the same dimensions, because pixels are paired by index.
    /// Each channel is sharpened separately and clamped, and alpha comes from the original.
    /// </summary>
    private static SKBitmap UnsharpMask(SKBitmap src, SKBitmap blurred, float amount)
    {
        var px = src.Pixels;
        var blurPx = blurred.Pixels;
        var result = new SKColor[px.Length];
        for (int i = 0; i < px.Length; i++)
        {
            var orig = px[i];
            var blur = blurPx[i];
            byte R = Clamp(orig.Red + amount * (orig.Red - blur.Red));
            byte G = Clamp(orig.Green + amount * (orig.Green - blur.Green));
            byte B = Clamp(orig.Blue + amount * (orig.Blue - blur.Blue));
            result[i] = new SKColor(R, G, B, orig.Alpha);
        }
        return new SKBitmap(src.Width, src.Height, isOpaque: false) { Pixels = result };
    }

    /// <summary>
    /// Rounds to the nearest integer, then limits the result to 0..255: 84.6 gives 85, 300 gives
    /// 255 and −3 gives 0.
    /// </summary>
    private static byte Clamp(float value)
        => (byte)Math.Max(0, Math.Min(255, (int)MathF.Round(value)));

    /// <summary>
    /// Isolates saturated (colored) pixels into a B&W bitmap, then deskews using row-variance.
    /// Everything else → white (discarded).
    /// </summary>
    private static SKBitmap ColorInk(SKBitmap src)
    {
        using var isolated = IsolateColorInk(src);
        float angle = DetectSkewAngleWide(isolated);
        // DetectSkewAngleWide tries only whole degrees, so only an angle of 0 falls below this
        // cutoff.
        if (MathF.Abs(angle) < 0.5f)
        {
            // No significant skew — just re-save as clean bitmap
            var copy = new SKBitmap(isolated.Width, isolated.Height, isOpaque: false);
            using var c = new SKCanvas(copy);
            c.DrawBitmap(isolated, 0, 0);
            return copy;
        }
        return RotateExpanding(isolated, angle);
    }

    /// <summary>
    /// Rotates the bitmap and expands the canvas so rotated corners are not cropped.
    /// </summary>
    private static SKBitmap RotateExpanding(SKBitmap src, float angleDeg)
    {
        double rad = Math.Abs(angleDeg) * Math.PI / 180.0;
        int newW = (int)Math.Ceiling(src.Width  * Math.Cos(rad) + src.Height * Math.Sin(rad));
        int newH = (int)Math.Ceiling(src.Width  * Math.Sin(rad) + src.Height * Math.Cos(rad));
        var dest = new SKBitmap(newW, newH, isOpaque: false);
        using var c = new SKCanvas(dest);
        c.Clear(SKColors.White);
        float cx = newW / 2f, cy = newH / 2f;
        c.Translate(cx, cy);
        c.RotateDegrees(angleDeg);
        c.Translate(-src.Width / 2f, -src.Height / 2f);
        c.DrawBitmap(src, 0, 0);
        return dest;
    }

    /// <summary>
    /// Marks a pixel black when its channel spread exceeds 40 and its brightest channel exceeds 60,
    /// otherwise white. For example, (200, 50, 50) becomes black, while gray (90, 90, 90) and dark
    /// (40, 0, 0) become white. Alpha is ignored.
    /// </summary>
    private static SKBitmap IsolateColorInk(SKBitmap src)
    {
        var dest = new SKBitmap(src.Width, src.Height, isOpaque: false);
        for (int y = 0; y < src.Height; y++)
        {
            for (int x = 0; x < src.Width; x++)
            {
                var c = src.GetPixel(x, y);
                int max = Math.Max(c.Red, Math.Max(c.Green, c.Blue));
                int min = Math.Min(c.Red, Math.Min(c.Green, c.Blue));
                bool isColored = (max - min) > 40 && max > 60;
                dest.SetPixel(x, y, isColored ? SKColors.Black : SKColors.White);
            }
        }
        return dest;
    }

    /// <summary>
    /// Downscales to 400 pixels wide, keeping the aspect ratio. It then tries the 41 whole-degree
    /// angles from −20 to 20 and keeps the one with the highest row variance; on ties the most
    /// negative angle wins. Scoring reads Red only, so the input is expected to be black and white
    /// already. Only the downscaled copy is disposed.
    /// </summary>
    private static float DetectSkewAngleWide(SKBitmap src)
    {
        // Scale down for speed
        SKBitmap work = src;
        bool ownsWork = false;
        if (src.Width > 400)
        {
            float scale = 400f / src.Width;
            work = src.Resize(
                new SKImageInfo((int)(src.Width * scale), (int)(src.Height * scale)),
                new SKSamplingOptions(SKCubicResampler.Mitchell))!;
            ownsWork = true;
        }

        try
        {
            float best = 0;
            float bestVar = float.MinValue;
            for (float a = -20f; a <= 20f; a += 1f)
            {
                using var test = RotateBitmap(work, a);
                float v = ComputeRowVariance(test);
                if (v > bestVar) { bestVar = v; best = a; }
            }
            return best;
        }
        finally
        {
            if (ownsWork) work.Dispose();
        }
    }

    /// <summary>
    /// Returns the 1.4 / −10 grayscale-contrast result, rotated first only when the detected skew
    /// is at least 0.5°. An upright page therefore yields the same image as the GrayscaleContrast
    /// variant. RotateBitmap keeps the size, so rotated corners are clipped.
    /// </summary>
    private static SKBitmap Deskew(SKBitmap src)
    {
        float angle = DetectSkewAngle(src);
        if (MathF.Abs(angle) < 0.5f)
            return GrayscaleContrast(src, contrast: 1.4f, brightnessOffset: -10f);

        using var rotated = RotateBitmap(src, angle);
        return GrayscaleContrast(rotated, contrast: 1.4f, brightnessOffset: -10f);
    }

    /// <summary>
    /// A narrower, finer search than DetectSkewAngleWide: 21 angles from −5° to 5° in 0.5° steps.
    /// Scoring runs on a plain grayscale copy so the Red channel holds luminance. Steps of 0.5 are
    /// exact in float, so the loop reaches 5 exactly.
    /// </summary>
    private static float DetectSkewAngle(SKBitmap src)
    {
        SKBitmap? work = null;
        bool ownsWork = false;
        if (src.Width > 400)
        {
            float scale = 400f / src.Width;
            work = src.Resize(new SKImageInfo((int)(src.Width * scale), (int)(src.Height * scale)), new SKSamplingOptions(SKCubicResampler.Mitchell));
            ownsWork = true;
        }
        else
        {
            work = src;
        }

        try
        {
            using var gray = GrayscaleContrast(work, 1f, 0f);
            float best = 0;
            float bestVariance = float.MinValue;
            for (float a = -5f; a <= 5f; a += 0.5f)
            {
                using var test = RotateBitmap(gray, a);
                float v = ComputeRowVariance(test);
                if (v > bestVariance) { bestVariance = v; best = a; }
            }
            return best;
        }
        finally
        {
            if (ownsWork) work?.Dispose();
        }
    }

    /// <summary>
    /// Counts the pixels with Red below 128 in each row and returns the population variance of
    /// those counts. Text aligned with the rows alternates dense and empty rows and scores high,
    /// while skew smears them. For example, counts [10, 0, 10, 0] give mean 5 and variance 25,
    /// whereas [5, 5, 5, 5] give 0.
    /// </summary>
    private static float ComputeRowVariance(SKBitmap bmp)
    {
        var px = bmp.Pixels;
        int w = bmp.Width, h = bmp.Height;
        var rowSums = new float[h];
        for (int y = 0; y < h; y++)
        {
            int dark = 0;
            for (int x = 0; x < w; x++)
                if (px[y * w + x].Red < 128) dark++;
            rowSums[y] = dark;
        }
        float mean = 0;
        for (int y = 0; y < h; y++) mean += rowSums[y];
        mean /= h;
        float variance = 0;
        for (int y = 0; y < h; y++)
        {
            float d = rowSums[y] - mean;
            variance += d * d;
        }
        return variance / h;
    }

    /// <summary>
    /// Rotates about the center onto a canvas of the same size and fills the uncovered area white;
    /// corners that leave the frame are lost.
    /// </summary>
    private static SKBitmap RotateBitmap(SKBitmap src, float angleDeg)
    {
        var dest = new SKBitmap(src.Width, src.Height, isOpaque: false);
        using var c = new SKCanvas(dest);
        c.Clear(SKColors.White);
        float cx = src.Width / 2f, cy = src.Height / 2f;
        c.Translate(cx, cy);
        c.RotateDegrees(angleDeg);
        c.Translate(-cx, -cy);
        c.DrawBitmap(src, 0, 0);
        return dest;
    }

    /// <summary>
    /// Thresholds each pixel against the mean of a square window around it, clipped at the borders,
    /// minus offset. With a local mean of 150 and offset 8, a pixel of 140 turns black and one of
    /// 145 turns white. Each pixel re-sums its window, up to 33×33 = 1089 values for blockSize 32,
    /// so the cost grows with image area times window area.
    /// </summary>
    private static SKBitmap LocalAdaptiveThreshold(SKBitmap src, int blockSize = 32, int offset = 8)
    {
        using var gray = GrayscaleContrast(src, 1f, 0f);
        var px = gray.Pixels;
        int w = gray.Width, h = gray.Height;
        var result = new SKColor[px.Length];

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int y0 = Math.Max(0, y - blockSize / 2);
                int y1 = Math.Min(h - 1, y + blockSize / 2);
                int x0 = Math.Max(0, x - blockSize / 2);
                int x1 = Math.Min(w - 1, x + blockSize / 2);

                float sum = 0; int cnt = 0;
                for (int row = y0; row <= y1; row++)
                    for (int col = x0; col <= x1; col++) { sum += px[row * w + col].Red; cnt++; }

                float localMean = (cnt > 0 ? sum / cnt : 128) - offset;
                byte v = px[y * w + x].Red < localMean ? (byte)0 : (byte)255;
                result[y * w + x] = new SKColor(v, v, v, 255);
            }
        }
        return new SKBitmap(w, h, isOpaque: false) { Pixels = result };
    }

    /// <summary>
    /// Applies mild contrast, a 3×3 grayscale closing, then Otsu binarization. Because the closing
    /// runs max then min, dark specks smaller than the window vanish: a lone dark pixel among white
    /// becomes white in the max pass and stays white in the min pass.
    /// </summary>
    private static SKBitmap MorphClean(SKBitmap src)
    {
        using var gray = GrayscaleContrast(src, 1.2f, -5f);
        using var closed = MorphClose(gray, 1);
        return AdaptiveBW(closed);
    }

    private static SKBitmap MorphClose(SKBitmap src, int radius = 1)
    {
        using var dilated = MorphOp(src, radius, max: true);
        return MorphOp(dilated, radius, max: false);
    }

    /// <summary>
    /// Grayscale dilation (max) or erosion (min) over a (2·radius+1)-square window clipped at the
    /// borders. Only Red is read, and the output is opaque gray.
    /// </summary>
    private static SKBitmap MorphOp(SKBitmap src, int radius, bool max)
    {
        var px = src.Pixels;
        int w = src.Width, h = src.Height;
        var result = new SKColor[px.Length];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int y0 = Math.Max(0, y - radius), y1 = Math.Min(h - 1, y + radius);
                int x0 = Math.Max(0, x - radius), x1 = Math.Min(w - 1, x + radius);
                float val = max ? 0 : 255f;
                for (int row = y0; row <= y1; row++)
                    for (int col = x0; col <= x1; col++)
                    {
                        float v = px[row * w + col].Red;
                        if (max ? v > val : v < val) val = v;
                    }
                byte r = (byte)Math.Clamp((int)val, 0, 255);
                result[y * w + x] = new SKColor(r, r, r, 255);
            }
        }
        return new SKBitmap(w, h, isOpaque: false) { Pixels = result };
    }
}
