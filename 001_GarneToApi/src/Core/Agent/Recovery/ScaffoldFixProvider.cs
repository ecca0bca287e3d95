/*
 * Immutable records carry a repair step's inputs and outputs: a request with failed checks and
 * file snapshots, a result of file edits, and a keep-or-discard decision reviewed from before and
 * after check results and the changed files.
 */
namespace GarneTo.Api.Core.Agent.Recovery;

public sealed record ScaffoldRepairAttemptReview(
    IReadOnlyList<ScaffoldCheckResult> Before,
    IReadOnlyList<ScaffoldCheckResult> After,
    IReadOnlyList<ScaffoldChangedFile> ChangedFiles);

public sealed record ScaffoldRepairAttemptDecision(bool Keep, string Reason, string NextInstruction)
{
    /// <summary>
    /// Keeps the attempt and gives no next instruction.
    /// </summary>
    public static readonly ScaffoldRepairAttemptDecision KeepByDefault = new(
        true,
        "No model review was available; preserve the bounded repair loop's existing behavior.",
        string.Empty);
}

public sealed record ScaffoldFixResult(string? Explanation, IReadOnlyList<ScaffoldFileEdit> Edits)
{
    public static readonly ScaffoldFixResult None = new(null, Array.Empty<ScaffoldFileEdit>());
}

public sealed record ScaffoldFixRequest(
    string WorkspaceRoot,
    IReadOnlyList<ScaffoldCheckResult> FailedChecks,
    IReadOnlyList<ScaffoldFileSnapshot> Files,
    IReadOnlyList<string> TransitionFiles = null,
    IReadOnlyList<string> PriorAttemptFeedback = null);

public sealed record ScaffoldFileSnapshot(string RelativePath, string Content);

public sealed record ScaffoldFileEdit(string TargetPath, string NewContent);
