namespace GarneTo.Api.Core.Agent.Compression;

/// <summary>
/// Result of selecting archived observations worth re-injecting after compaction. Carries
/// counters so the caller can emit telemetry on how much of the archive was skipped (outputs of
/// already restored tools, failed observations) versus selected for reload.
/// </summary>
public sealed record ArchiveRecall(
    IReadOnlyList<string> Observations,
    int Considered,
    int Selected,
    int SkippedFileReads,
    int SkippedFailed
);
