using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Nortadex.Core.Models;

namespace Nortadex.Service.Workers;

/// <summary>Where one import stands, as GET /api/documents/{id}/progress returns it.</summary>
public sealed class ImportProgress
{
    public string DocumentId { get; init; } = string.Empty;

    [JsonConverter(typeof(JsonStringEnumConverter<ImportStatus>))]
    public ImportStatus Status { get; set; } = ImportStatus.Queued;

    public int CurrentPage { get; set; }
    public int TotalPages { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    public double ProgressPercent { get; set; }
}

/// <summary>
/// The documents waiting to be read and indexed, and the progress of every import since the
/// service started. ImportWorker takes them in order.
/// </summary>
public sealed class ImportQueue
{
    private readonly Channel<PdfDocument> _channel = Channel.CreateUnbounded<PdfDocument>();
    private readonly ConcurrentDictionary<string, ImportProgress> _progress = new();
    private int _pending;

    /// <summary>Imports queued or running.</summary>
    public int PendingCount => Volatile.Read(ref _pending);

    public void Enqueue(PdfDocument document)
    {
        _progress[document.Id] = new ImportProgress
        {
            DocumentId = document.Id,
            TotalPages = document.PageCount,
            StatusMessage = "En attente",
        };
        Interlocked.Increment(ref _pending);
        _channel.Writer.TryWrite(document);
    }

    /// <summary>Null for an id this service never queued.</summary>
    public ImportProgress? GetProgress(string id) => _progress.GetValueOrDefault(id);

    internal IAsyncEnumerable<PdfDocument> ReadAllAsync(CancellationToken ct) => _channel.Reader.ReadAllAsync(ct);

    internal void MarkDone() => Interlocked.Decrement(ref _pending);
}
