// Stand-in for the Windows OCR engine of the OS (Windows.Media.Ocr and Windows.Globalization).
// These machines have no Windows and no OCR language pack: it behaves as a Windows on which no
// OCR language is installed, so every TryCreate... gives null and callers fall back to Tesseract.
// Only the members that Nortadex.Core.PDF.WindowsOcrEngine calls are here.

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) => LanguageTag = languageTag;

        public string LanguageTag { get; }
    }
}

namespace Windows.Foundation
{
    public struct Rect
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Graphics.Imaging;

    public sealed class OcrEngine
    {
        private OcrEngine() { }

        /// <summary>No OCR language is installed here: there is no engine for any language.</summary>
        public static OcrEngine? TryCreateFromLanguage(Windows.Globalization.Language language) => null;

        /// <summary>No OCR language is installed here: there is no engine for the profile's languages.</summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages() => null;

        /// <summary>Never reached, since no engine can be created; reads nothing.</summary>
        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Task.FromResult(new OcrResult());
    }

    public sealed class OcrResult
    {
        public IReadOnlyList<OcrLine> Lines { get; } = Array.Empty<OcrLine>();
        public string Text => string.Join("\n", Lines.Select(l => l.Text));
    }

    public sealed class OcrLine
    {
        public IReadOnlyList<OcrWord> Words { get; } = Array.Empty<OcrWord>();
        public string Text => string.Join(" ", Words.Select(w => w.Text));
    }

    public sealed class OcrWord
    {
        public string Text { get; init; } = string.Empty;
        public Windows.Foundation.Rect BoundingRect { get; init; }
    }
}
