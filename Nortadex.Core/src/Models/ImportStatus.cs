/*
 * Import progress stages, from queued through OCR and indexing to completed or failed.
 */
using System.Text.Json;

namespace Nortadex.Core.Models;

public enum ImportStatus
{
    Queued,
    ReadingPdf,
    DetectingType,
    RunningOcr,
    ExtractingFields,
    Indexing,
    Completed,
    Failed
}
