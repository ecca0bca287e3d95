namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// One candidate file and the exact content it would hold once approved. The modal's review step
/// compiles the stack against this without writing anything to the working tree, so a broken
/// proposal is never visible on disk and never has to be restored.
/// </summary>
public sealed record ProposedFile(string RelativePath, string ProposedContent);

/// <summary>Outcome of compiling a review proposal against a scratch copy of the project.</summary>
public sealed record PreApprovalCompileResult(
    PreApprovalCompileOutcome Outcome,

    /// <summary>The proposal with the engine's accepted repairs folded in; keyed by relative path.</summary>
    IReadOnlyDictionary<string, string> ChangedContents,

    /// <summary>Trimmed build output that showed the proposal did not compile; surfaced in the modal.</summary>
    string FirstErrors,

    /// <summary>How many accepted repairs the engine made on the scratch copy.</summary>
    int RepairAttempts)
{
    /// <summary>The check could not run on the proposal.</summary>
    public static PreApprovalCompileResult NotCheckable { get; } = new(
        PreApprovalCompileOutcome.NotCheckable,
        new Dictionary<string, string>(),
        string.Empty,
        0);
}
