/*
 * Data shapes exchanged as JSON with the local document service through LocalApiClient. Newtonsoft
 * maps most properties by name, and JsonProperty attributes rename those whose wire names differ.
 */
using System;
using Newtonsoft.Json;

namespace Nortadex.AddIn.Vsto.Services
{
    public class ServiceStatus
    {
        public string Service { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// The service's "running" key fills Healthy, and "pendingImports" fills PendingJobs.
        /// </summary>
        [JsonProperty("running")]
        public bool Healthy { get; set; }
        [JsonProperty("pendingImports")]
        public int PendingJobs { get; set; }
    }

    public class DocumentDto
    {
        public string Id { get; set; }
        public string FileName { get; set; }
        public string StoredPath { get; set; }
        public int PageCount { get; set; }
        public bool IsScanned { get; set; }
        public bool IsIndexed { get; set; }
        public long FileSizeBytes { get; set; }
        public DateTime ImportedAt { get; set; }

        /// <summary>
        /// Excluded from JSON both ways, so it is never filled from the service and stays false
        /// unless set within the add-in.
        /// </summary>
        [JsonIgnore]
        public bool IsEmbedded { get; set; } = false;
    }

    public class ImportResponseDto
    {
        public string Id { get; set; }
        public string FileName { get; set; }
        public string Status { get; set; }
    }

    public class ImportProgressDto
    {
        /// <summary>
        /// Filled by GetImportProgressAsync; ErrorMessage and StatusMessage are separate fields, so
        /// a reply can carry either or both.
        /// </summary>
        public string DocumentId { get; set; }
        public string Status { get; set; }
        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }
        public string StatusMessage { get; set; }
        public string ErrorMessage { get; set; }
        public double ProgressPercent { get; set; }
    }

    public class SearchResultDto
    {
        public string Query { get; set; }
        public int TotalMatches { get; set; }
        public SearchHitDto[] Results { get; set; }
        public double SearchDurationMs { get; set; }
    }

    public class SearchHitDto
    {
        public string DocumentId { get; set; }
        public string DocumentName { get; set; }
        public int PageNumber { get; set; }
        public string Excerpt { get; set; }
        public double Score { get; set; }
    }

    public class ExtractTextResultDto
    {
        public string Text { get; set; }
        public int WordCount { get; set; }
    }

    public class CellLinkDto
    {
        public string Id { get; set; }
        public string WorkbookId { get; set; }
        public string SheetName { get; set; }
        public string CellAddress { get; set; }
        public string CellValue { get; set; }
        public string DocumentId { get; set; }
        public string DocumentName { get; set; }
        public int PageNumber { get; set; }
        public string FieldType { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// Starting at an empty string rather than null means a link posted by SaveCellLinkAsync
        /// sends "" when no status was set.
        /// </summary>
        public string ReviewStatus { get; set; } = "";
        public double ZoneX { get; set; }
        public double ZoneY { get; set; }
        public double ZoneW { get; set; }
        public double ZoneH { get; set; }
        public double[] ColBoundaries { get; set; }
    }

    public class ExtractTableResultDto
    {
        /// <summary>
        /// Jagged array with one string array per row; this type does not force rows to the same
        /// length.
        /// </summary>
        public string[][] Grid { get; set; }
        /// <summary>
        /// Wire names "rows", "cols" and "columnBoundaries" map to RowCount, ColCount and
        /// ColBoundaries.
        /// </summary>
        [JsonProperty("rows")]
        public int RowCount { get; set; }
        [JsonProperty("cols")]
        public int ColCount { get; set; }
        [JsonProperty("columnBoundaries")]
        public double[] ColBoundaries { get; set; }
    }

   
}
