/*
 * Runs text recognition on SkiaSharp bitmaps through the Windows.Media.Ocr engine, either as plain
 * text or as words with boxes normalized to the bitmap size. Both public methods get one shared
 * engine from GetEngine, convert the bitmap with ToSoftwareBitmapAsync and then call
 * RecognizeAsync. Any failure along that path gives an empty result instead of an exception.
 */
using SkiaSharp;

namespace Nortadex.Core.PDF;

/// <summary>
/// Moteur OCR via le moteur WinRT Windows.Media.Ocr (OS).
/// </summary>
internal static class WindowsOcrEngine
{
    /// <summary>
    /// Shared by all calls and only set inside the lock; if no language yields an engine it stays
    /// null, so the next call tries again.
    /// </summary>
    private static Windows.Media.Ocr.OcrEngine? _cachedEngine;
    private static readonly object _engineLock = new();

    /// <summary>
    /// OCR qui retourne les mots AVEC leurs coordonnées (bounding boxes) en coordonnées normalisées [0-1].
    /// </summary>
    public static async Task<List<WordBox>> RecognizeWithWordsAsync(SKBitmap bitmap)
    {
        try
        {
            var engine = GetEngine();
            if (engine is null) return new List<WordBox>();

            // The bitmap is copied into a new SoftwareBitmap, and the using releases it after
            // recognition.
            using var softwareBitmap = await ToSoftwareBitmapAsync(bitmap);
            if (softwareBitmap is null) return new List<WordBox>();

            var result = await engine.RecognizeAsync(softwareBitmap);
            var wordBoxes = new List<WordBox>();
            double bw = bitmap.Width, bh = bitmap.Height;
            // Dividing by pixel size gives ratios, e.g. X 250 in a 1000 px wide bitmap becomes
            // 0.25; a zero size yields an empty list.
            if (bw <= 0 || bh <= 0) return wordBoxes;
            foreach (var line in result.Lines)
            {
                foreach (var word in line.Words)
                {
                    var text = word.Text?.Trim();
                    // Words that are blank after trimming get no box.
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    var rect = word.BoundingRect;
                    wordBoxes.Add(new WordBox
                    {
                        Text = text,
                        X = rect.X / bw,
                        Y = rect.Y / bh,
                        W = rect.Width / bw,
                        H = rect.Height / bh
                    });
                }
            }
            return wordBoxes;
        }
        catch
        {
            // Callers cannot tell a failure from a page with no text.
            return new List<WordBox>();
        }
    }

    public static async Task<string> RecognizeAsync(SKBitmap bitmap)
    {
        try
        {
            var engine = GetEngine();
            if (engine is null) return string.Empty;

            using var softwareBitmap = await ToSoftwareBitmapAsync(bitmap);
            if (softwareBitmap is null) return string.Empty;

            var result = await engine.RecognizeAsync(softwareBitmap);
            return result.Text?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static Windows.Media.Ocr.OcrEngine? GetEngine()
    {
        // Fast path without the lock; the check at the top of the lock covers two threads racing
        // past this line.
        if (_cachedEngine is not null) return _cachedEngine;

        lock (_engineLock)
        {
            if (_cachedEngine is not null) return _cachedEngine;

            // French tags come before English ones, and the first tag that yields an engine wins.
            foreach (var lang in new[] { "fr-FR", "fr", "en-US", "en" })
            {
                try
                {
                    // An invalid tag or creation error may throw; the empty catch moves on to the
                    // next tag.
                    var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language(lang));
                    if (engine is not null)
                    {
                        _cachedEngine = engine;
                        return _cachedEngine;
                    }
                }
                catch { }
            }

            _cachedEngine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
            return _cachedEngine;
        }
    }

    private static async Task<Windows.Graphics.Imaging.SoftwareBitmap?> ToSoftwareBitmapAsync(SKBitmap bitmap)
    {
        try
        {
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            using var image = SKImage.FromBitmap(bitmap);
            // PNG keeps the pixels lossless so the decoder sees the same image.
            using var data = image.Encode(SKEncodedImageFormat.Png, quality: 100);
            using var writer = new Windows.Storage.Streams.DataWriter(stream);
            writer.WriteBytes(data.ToArray());
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching keeps the stream open when the writer is disposed, since the decoder still
            // reads it.
            writer.DetachStream();

            // Writing left the position at the end, so the decoder must start from zero.
            stream.Seek(0);
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
            return await decoder.GetSoftwareBitmapAsync(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
        }
        catch
        {
            return null;
        }
    }
}
