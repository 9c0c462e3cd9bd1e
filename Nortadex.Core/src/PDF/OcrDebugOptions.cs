/*
 * Holds init-only switches for saving OCR debug images and raw text, plus an output folder under
 * local application data, an optional session prefix and a shared instance with both switches off.
 */
using System;
using System.IO;

namespace Nortadex.Core.PDF;

public sealed class OcrDebugOptions
{
    public static readonly OcrDebugOptions Disabled = new();

    public bool SaveDebugImages { get; init; }

    public bool SaveRawText { get; init; }

    public string OutputFolder { get; init; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Nortadex", "debug_ocr");

    public string? SessionPrefix { get; init; }
}
