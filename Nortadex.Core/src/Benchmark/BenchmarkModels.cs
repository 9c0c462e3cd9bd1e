namespace Nortadex.Core.Benchmark;

/// <summary>Settings of one ground-truth benchmark run.</summary>
public sealed class BenchmarkConfig
{
    /// <summary>CSV of expected values (see GroundTruthReader.WriteTemplate).</summary>
    public string GroundTruthPath { get; set; } = string.Empty;

    /// <summary>Folder holding the PDFs named in the CSV.</summary>
    public string PdfFolder { get; set; } = string.Empty;

    public string TessDataPath { get; set; } = string.Empty;

    /// <summary>Also run the legacy reading (V1) on every entry.</summary>
    public bool CompareWithV1 { get; set; }

    public int MaxParallelism { get; set; } = 2;

    /// <summary>Largest absolute gap for two amounts to match.</summary>
    public double AmountTolerance { get; set; } = 0.01;

    /// <summary>Smallest normalised Levenshtein similarity for two texts to match.</summary>
    public double TextSimilarityThreshold { get; set; } = 0.9;
}

/// <summary>One row of the ground-truth CSV.</summary>
public sealed class GroundTruthEntry
{
    public string FileName { get; set; } = string.Empty;
    public int Page { get; set; } = 1;
    public string FieldType { get; set; } = string.Empty;
    public string Expected { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
}

/// <summary>What each version read for one ground-truth row.</summary>
public sealed class BenchmarkEntryResult
{
    public string FileName { get; set; } = string.Empty;
    public int Page { get; set; }
    public string FieldType { get; set; } = string.Empty;
    public string Expected { get; set; } = string.Empty;
    public string? Error { get; set; }

    public string? RecognizedV2 { get; set; }
    public long ProcessingMsV2 { get; set; }
    public double DistanceV2 { get; set; }
    public bool MatchV2 { get; set; }

    public string? RecognizedV1 { get; set; }
    public long ProcessingMsV1 { get; set; }
    public double? DistanceV1 { get; set; }
    public bool? MatchV1 { get; set; }
}

/// <summary>A wrong reading of V2 and how often it occurred.</summary>
public sealed class ErrorPattern
{
    public string FieldType { get; set; } = string.Empty;
    public string Expected { get; set; } = string.Empty;
    public string Recognized { get; set; } = string.Empty;
    public int Count { get; set; }
}

/// <summary>Accuracy and speed of V2 (and V1 when compared) over all entries.</summary>
public sealed class BenchmarkReport
{
    public int TotalEntries { get; set; }
    public int TotalErrors { get; set; }
    public List<BenchmarkEntryResult> Entries { get; set; } = new();

    public double AccuracyV2 { get; set; }
    public double MeanMsV2 { get; set; }
    public Dictionary<string, double> AccuracyByFieldV2 { get; set; } = new();

    public double? AccuracyV1 { get; set; }
    public double? MeanMsV1 { get; set; }
    public Dictionary<string, double>? AccuracyByFieldV1 { get; set; }

    /// <summary>Relative gain of V2 over V1, in percent.</summary>
    public double? ImprovementPct { get; set; }
    public Dictionary<string, double>? ImprovementByField { get; set; }

    public List<ErrorPattern> TopErrors { get; set; } = new();
}
