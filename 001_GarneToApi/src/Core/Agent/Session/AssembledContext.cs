/*
 * Holds the immutable inputs gathered for one agent turn: how the prompt relates to prior work,
 * the objective text, session and checkpoint records, artifact snapshots, scope and constraint
 * lists, and optional workspace, budget, knowledge and action-awareness data. Every property is
 * init-only, so a context is fully set when constructed and is not changed afterwards. Collection
 * properties default to empty arrays rather than null, so readers can enumerate them without null
 * checks. The smaller types describe individual artifacts, workspace slices and persisted file or
 * architecture summaries.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Core.Agent.Compression;
using GarneTo.Api.Core.Agent.Context;

namespace GarneTo.Api.Core.Agent.Session;

public sealed class AssembledContext
{
    public ContinuationMode ContinuationMode { get; init; }
    public string ObjectiveSummary { get; init; } = string.Empty;
    public SessionContextRecord? SessionContext { get; init; }
    public InvestigationCheckpointRecord? ActiveCheckpoint { get; init; }
    public IReadOnlyList<ArtifactContextEntry> ArtifactContexts { get; init; } = Array.Empty<ArtifactContextEntry>();
    public IReadOnlyList<string> ActiveConstraints { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> NarrowedScope { get; init; } = Array.Empty<string>();
    public SemanticWorkspaceSlice? WorkspaceSlice { get; init; }
    public ContextBudgetSnapshot? ContextBudget { get; init; }
    public int? ConversationBudgetTokens { get; init; }
    public DistilledKnowledgeState? DistilledKnowledge { get; init; }
    public AgentActionAwarenessSummary? ActionAwarenessSummary { get; init; }
    /// <summary>
    /// IsFreshTask and IsContinuation are exact complements over ContinuationMode, so exactly one
    /// of them is true for any value, including values outside the named members.
    /// </summary>
    public bool IsFreshTask => ContinuationMode == ContinuationMode.NewTask;
    public bool IsContinuation => ContinuationMode != ContinuationMode.NewTask;
}

public sealed class ArtifactContextEntry
{
    public string Path { get; init; } = string.Empty;
    public bool Exists { get; init; }
    /// <summary>
    /// Content is nullable but defaults to an empty string. ContentIncluded is a separate flag, so
    /// whether file text was attached is read from that flag, not from Content being non-null.
    /// </summary>
    public string? Content { get; init; } = string.Empty;
    public bool ContentIncluded { get; init; }
    public DateTimeOffset? LastModified { get; init; }
}

// ---- Semantic memory types ----

public sealed class SemanticWorkspaceSlice
{
    public IReadOnlyList<WorkspaceFileEntry> RelevantFiles { get; init; } = Array.Empty<WorkspaceFileEntry>();
    public IReadOnlyList<string> RelevantSymbols { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RelevantCommands { get; init; } = Array.Empty<string>();
    public string? ArchitectureSummary { get; init; }
    public bool FromCache { get; init; }
}

public sealed class WorkspaceFileEntry
{
    public string Path { get; init; } = string.Empty;
    public string? Summary { get; init; }
    public IReadOnlyList<string> Symbols { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Has the same members as SemanticWorkspaceSlice but is a distinct type, so moving data between
/// the two means copying each property.
/// </summary>
public sealed class SemanticMemorySlice
{
    public IReadOnlyList<WorkspaceFileEntry> RelevantFiles { get; init; } = Array.Empty<WorkspaceFileEntry>();
    public IReadOnlyList<string> RelevantSymbols { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RelevantCommands { get; init; } = Array.Empty<string>();
    public string? ArchitectureSummary { get; init; }
    public bool FromCache { get; init; }
}

public sealed class PersistedFileSummary
{
    public string Path { get; init; } = string.Empty;
    public string? ContentHash { get; init; }
    /// <summary>
    /// Defaults to the moment the object is constructed, so an initializer that omits it stamps the
    /// current time instead of leaving the value unset.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public string Summary { get; init; } = string.Empty;
    public IReadOnlyList<string> Symbols { get; init; } = Array.Empty<string>();
}

public sealed class PersistedArchitectureSummary
{
    public string? BackendProjectPath { get; init; }
    public string? UiProjectPath { get; init; }
    public string? Description { get; init; }
    public string WorkspaceRoot { get; init; } = string.Empty;
    public string WorkspaceType { get; init; } = string.Empty;
    public IReadOnlyList<string> BuildCommands { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> TestCommands { get; init; } = Array.Empty<string>();
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
