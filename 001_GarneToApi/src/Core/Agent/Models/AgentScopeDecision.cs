using GarneTo.Api.Core.Agent.Dependencies;

namespace GarneTo.Api.Core.Agent.Models;

/// <summary>
/// What one scope pass decided: how much the request covers, which files it reaches,
/// and which task type those facts demand.
/// </summary>
public sealed class AgentScopeDecision
{
    /// <summary>How confident the pass is in its decision.</summary>
    public double Confidence { get; init; }
    /// <summary>
    /// A broad request spans more than named files; together with RequiresPlan it marks work to be
    /// planned before any edits are made.
    /// </summary>
    public bool IsBroadRequest { get; init; }
    public bool RequiresPlan { get; init; }

    /// <summary>
    /// The pass could not settle the scope and is putting the question back to the
    /// person rather than answering it itself.
    /// </summary>
    public bool NeedsClarification { get; init; }
    /// <summary>
    /// The question put to the person; it goes with NeedsClarification being true.
    /// </summary>
    public string? ClarificationMessage { get; init; }

    /// <summary>The requested folder, as the request named it.</summary>
    public string? FolderPath { get; init; }
    /// <summary>
    /// The files the decision reaches. It starts empty, not null, so a decision with no files still
    /// enumerates.
    /// </summary>
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();

    /// <summary>The task type the decided scope confirms.</summary>
    public TaskType ResolvedTaskType { get; init; }
}
