namespace Nortadex.Core.PDF;

/// <summary>
/// What PdfOptimizer.PrepareForEmbed returns: the bytes to embed and how they were obtained.
/// </summary>
public sealed class PdfOptimizeResult
{
    /// <summary>
    /// Bytes defaults to an empty array and the strings to "" or "None", so the embed endpoint
    /// never writes a null header or body from an unset field.
    /// </summary>
    public byte[] Bytes { get; init; } = Array.Empty<byte>();
    public bool Optimized { get; init; }
    public string Compression { get; init; } = "None";
    public PdfClassification Classification { get; init; }
    public string OriginalSha256 { get; init; } = string.Empty;
    public string EmbeddedSha256 { get; init; } = string.Empty;
    public long OriginalSize { get; init; }
    public long EmbeddedSize { get; init; }
    public double CompressionRatio { get; init; }
    public int PageCount { get; init; }
    public double SourceDpi { get; init; }
    public string Reason { get; init; } = string.Empty;
    public long ClassifyMs { get; init; }
    public long OptimizeMs { get; init; }
    public long TotalMs { get; init; }
}
