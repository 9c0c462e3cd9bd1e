namespace Nortadex.Core.Models;

/// <summary>
/// A value found on a page at import (amount, date, invoice number, IBAN...).
/// </summary>
public class ExtractedField
{
    public string Id { get; set; } = string.Empty;
    public string DocumentId { get; set; } = string.Empty;
    public FieldType Type { get; set; }
    public string RawValue { get; set; } = string.Empty;
    public string NormalizedValue { get; set; } = string.Empty;
    public int PageNumber { get; set; }
    public BoundingBox BoundingBox { get; set; } = new();
    public string Context { get; set; } = string.Empty;
    public double OcrConfidence { get; set; }
}
