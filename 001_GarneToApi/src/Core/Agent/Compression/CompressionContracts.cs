/*
 * Defines immutable records exchanged by an archive of agent observations and a checkpoint
 * builder. A write request carries task and session ids with observation and tool-output lists. A
 * payload pairs those lists with a manifest of counts and source ids, and a checkpoint request can
 * point back at that manifest. Collections and required strings default to empty rather than null.
 */
namespace GarneTo.Api.Core.Agent.Compression;

using GarneTo.Api.Core.Agent.Models;

public sealed record CompressionArchiveManifest
{
    /// <summary>
    /// Each manifest gets a fresh 32-character hex id (format "N", no hyphens) unless an
    /// initializer supplies one.
    /// </summary>
    public string ArchiveId { get; init; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Defaults to the moment of construction, in UTC.
    /// </summary>
    public DateTimeOffset ArchivedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public int ObservationCount { get; init; }
    public int TotalCharCount { get; init; }
    public string? SourceTaskId { get; init; }
    public string? SourceSessionId { get; init; }
}

public sealed record CompressionArchiveWriteRequest
{
    public string TaskId { get; init; } = string.Empty;
    public string SessionId { get; init; } = string.Empty;
    public IReadOnlyList<string> Observations { get; init; } = [];
    public IReadOnlyList<string> ToolOutputs { get; init; } = [];
}

public sealed record CompressionArchivePayload
{
    public CompressionArchiveManifest Manifest { get; init; } = new();
    public IReadOnlyList<string> Observations { get; init; } = [];
    public IReadOnlyList<string> ToolOutputs { get; init; } = [];
}

public sealed record CompressionCheckpointBuildRequest
{
    public string SessionId { get; init; } = string.Empty;
    public string WorkspaceRoot { get; init; } = string.Empty;
    public string OriginalObjective { get; init; } = string.Empty;
    public string ContinuationObjective { get; init; } = string.Empty;
    public string TargetPath { get; init; } = string.Empty;
    /// <summary>
    /// Falls back to Generate when the caller sets no task type.
    /// </summary>
    public TaskType TaskType { get; init; } = TaskType.Generate;
    public IReadOnlyList<string> ScopedFiles { get; init; } = [];
    public IReadOnlyList<string> VisitedPaths { get; init; } = [];
    public IReadOnlyList<string> UnresolvedCoverageAreas { get; init; } = [];
    public string? FrontierSummary { get; init; }
    public string? CompactExecutionSummary { get; init; }
    public DistilledKnowledgeState? DistilledKnowledge { get; init; }
    public CompressionArchiveManifest? ArchiveManifest { get; init; }
    /// <summary>
    /// A plain string, so the type places no limit on its values; it starts as "none".
    /// </summary>
    public string CompressionState { get; init; } = "none";
}
