namespace FindWise.Indexing;

/// <summary>Timing data returned from a live MFT index pass.</summary>
internal sealed class IndexResult
{
    public required int RowsInserted { get; init; }
    public required int ExcludedCount { get; init; }
    /// <summary>
    /// Both durations are in milliseconds.
    /// </summary>
    public required long ReadMs { get; init; }
    public required long InsertMs { get; init; }
}
