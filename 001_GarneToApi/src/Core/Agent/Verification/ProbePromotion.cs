using System.Collections.Concurrent;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// The probes that answered a task's claims, kept per task with the proof each produced, so the
/// probe a change must keep passing can be promoted to a regression test later in the task.
/// </summary>
public sealed class ProbePromotionSources
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, (ProofStep Proof, BehaviourProbePlan Probe)>> _byTask = new(StringComparer.Ordinal);

    /// <summary>Keeps the probe under its proof id; a task id that is missing keeps nothing.</summary>
    public void Retain(string? taskId, ProofStep proof, BehaviourProbePlan probe)
    {
        if (string.IsNullOrWhiteSpace(taskId)) return;
        _byTask.GetOrAdd(taskId, _ => new(StringComparer.Ordinal))[proof.Id] = (proof, probe);
    }
}

/// <summary>One file a proposed fix writes: its workspace-relative path and its full new content.</summary>
public sealed record ProbePromotionChange(string TargetPath, string ProposedContent);

/// <summary>
/// What promoting a probe to a regression test came to: whether the test was added, the reason it
/// was not, the gate's offer or completion, the fix proof's state, a stale-graph note, the red and
/// repeat run evidence, and the red-failure judge's disposition.
/// </summary>
public sealed record ProbePromotionResult(bool Promoted, string? Reason, object? Promotion = null,
    string? FixState = null, string? GraphState = null, string? Evidence = null, string? JudgeDisposition = null);
