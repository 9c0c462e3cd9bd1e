namespace Nortadex.Core.Models;

/// <summary>
/// Link from an Excel cell to the place in a document its value came from.
/// </summary>
public class CellLink
{
    public string Id { get; set; } = string.Empty;
    public string WorkbookId { get; set; } = string.Empty;
    public string SheetName { get; set; } = string.Empty;
    public string CellAddress { get; set; } = string.Empty;
    public string CellValue { get; set; } = string.Empty;
    public string DocumentId { get; set; } = string.Empty;
    public string DocumentName { get; set; } = string.Empty;
    public int PageNumber { get; set; }
    public BoundingBox? SourceBox { get; set; }
    public string ExtractedRawValue { get; set; } = string.Empty;
    public string FieldType { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
