using GarneTo.Api.Core.Agent;

namespace GarneTo.Api.Core.Agent.Patching.Planning;

/// <summary>
/// One operation's measured satisfaction by the candidate patch.
/// Recorded against the operation list contract on
/// <see cref="PatchPlan.Operations"/> (this list is the single
/// source of truth for what was planned).
/// </summary>
public sealed class OperationCoverageResult
{
    /// <summary>
    /// Used as the display key together with Evidence when building completed and pending lists.
    /// </summary>
    public string OperationId { get; init; } = string.Empty;

    /// <summary>
    /// The operation's declared type, propagated from
    /// <see cref="ChangePlanOperation.OperationType"/>.
    /// </summary>
    public ChangeOperationType OperationType { get; init; }

    public string TargetPath { get; init; } = string.Empty;

    /// <summary>
    /// Unlike its neighbours this has no default, so it is null unless an initializer sets it.
    /// </summary>
    public string TargetSymbol { get; init; }

    /// <summary>
    /// <c>true</c> when the candidate patch is observed to satisfy this
    /// op's contract.
    /// </summary>
    public bool Satisfied { get; init; }

    /// <summary>
    /// <c>true</c> when the patch deals with the same source region
    /// but the edit shape does not normalize to the declared operation
    /// type. Distinct from <see cref="Satisfied"/> (which means
    /// "the contract was achieved").
    /// </summary>
    public bool PartiallySatisfied { get; init; }

    public string Evidence { get; init; } = string.Empty;

    public IReadOnlyList<string> AddedEvidenceLines { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> RemovedEvidenceLines { get; init; } = Array.Empty<string>();

    public string CoverageStatus { get; init; } = string.Empty;

    /// <summary>
    /// Why an operation is unsatisfied, in clear English. Empty when
    /// the operation is satisfied.
    /// </summary>
    public string? MissingReason { get; init; }

    /// <summary>
    /// Index into the candidate patch's edit list that was
    /// counted as evidence for this operation. Null when the operation
    /// is unsatisfied.
    /// </summary>
    public int? MatchedEditIndex { get; init; }

    /// <summary>
    /// <c>true</c> when at least one edit in the candidate patch was
    /// candidate evidence for this operation, regardless of whether the
    /// edit shape normalized to the declared operation type. Distinct from
    /// <see cref="Satisfied"/> (which means the contract was achieved).
    /// </summary>
    public bool HasCandidateEvidence { get; init; }
}

/// <summary>
/// Per-patch quality report.
/// </summary>
public sealed class PatchCoverageReport
{
    /// <summary>
    /// Defaults to the failed status, so a report built without setting Status reads as a failure
    /// rather than a success.
    /// </summary>
    public PatchCoverageStatus Status { get; init; } = PatchCoverageStatus.PatchCoverageFailed;

    public bool IsComplete { get; init; }

    public bool IsPartial { get; init; }

    public bool IsUnsafe { get; init; }

    /// <summary>
    /// Copied straight through to the validation result; no range is enforced here.
    /// </summary>
    public double CoverageScore { get; init; }

    public IReadOnlyList<OperationCoverageResult> OperationResults { get; init; } = Array.Empty<OperationCoverageResult>();

    public IReadOnlyList<string> ExpectedFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ActualChangedFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ExpectedSymbols { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Symbols the patch actually declares.
    /// </summary>
    public IReadOnlyList<string> ActualTouchedSymbols { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Starts as an empty instance so the line counts on the validation result never read from
    /// null.
    /// </summary>
    public DiffStats DiffStats { get; init; } = new();

    public IReadOnlyList<string> CoverageWarnings { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> CoverageErrors { get; init; } = Array.Empty<string>();

    /// <summary>
    /// True when the patch deleted a symbol that the task contract
    /// still required.
    /// </summary>
    public bool RemovalMissed { get; init; }

    /// <summary>
    /// The symbol name that tripped <see cref="RemovalMissed"/>;
    /// null when the flag is false.
    /// </summary>
    public string? MissedRemovalSymbol { get; init; }
}

/// <summary>
/// Outcome of validating a candidate patch's coverage.
/// </summary>
public sealed class PatchCoverageValidationResult
{
    /// <summary>
    /// Defaults to failed for the same reason as the report; it is stored separately and can
    /// disagree with Report.Status.
    /// </summary>
    public PatchCoverageStatus Status { get; init; } = PatchCoverageStatus.PatchCoverageFailed;

    /// <summary>
    /// Only satisfied operations with non-blank Evidence appear here, so this list can be shorter
    /// than the satisfied count in OperationResults.
    /// </summary>
    public IReadOnlyList<string> CompletedOperations =>
        Report.OperationResults
            .Where(result => result.Satisfied)
            .Select(result => result.Evidence)
            .Where(evidence => !string.IsNullOrWhiteSpace(evidence))
            .ToArray();

    /// <summary>
    /// Unsatisfied operations are listed whether or not they have evidence text, so an entry can be
    /// an empty string or start with ": " when only MissingReason is set.
    /// </summary>
    public IReadOnlyList<string> PendingOperations =>
        Report.OperationResults
            .Where(result => !result.Satisfied)
            .Select(result => string.IsNullOrWhiteSpace(result.MissingReason)
                ? result.Evidence
                : $"{result.Evidence}: {result.MissingReason}")
            .ToArray();

    public PatchCoverageReport Report { get; init; } = new();

    /// <summary>
    /// These and the line counts read through Report, so replacing Report changes every derived
    /// value on this object.
    /// </summary>
    public IReadOnlyList<string> CoverageWarnings => Report.CoverageWarnings;

    public IReadOnlyList<string> CoverageErrors => Report.CoverageErrors;

    public int AddedLines => Report.DiffStats.Added;

    public int RemovedLines => Report.DiffStats.Removed;

    public int HunkCount => Report.DiffStats.Hunks;

    /// <summary>
    /// Counts each modified line twice when a diff shows it as one removal plus one addition.
    /// </summary>
    public int ChangedLines => AddedLines + RemovedLines;

    public double CoverageScore => Report.CoverageScore;
}
