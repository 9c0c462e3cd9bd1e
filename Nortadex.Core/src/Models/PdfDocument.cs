namespace Nortadex.Core.Models;

/// <summary>
/// One imported PDF: where it is stored and what the import learnt about it.
/// </summary>
public class PdfDocument
{
    public string Id { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string StoredPath { get; set; } = string.Empty;
    public int PageCount { get; set; }
    public long FileSizeBytes { get; set; }
    public bool IsScanned { get; set; }
    public bool IsIndexed { get; set; }
    public DateTime ImportedAt { get; set; }
    public DateTime? IndexedAt { get; set; }
    public List<string> Tags { get; set; } = new();
    public Dictionary<string, string> Metadata { get; set; } = new();
}
