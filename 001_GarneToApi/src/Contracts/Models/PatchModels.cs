/*
 * Describes proposed patches and how they were judged and carried out: the patch held for
 * approval, a quality score built from weighted penalties, how well the change covers the planned
 * operations (with a breakdown per operation), diff counts, and the results of applying patches in
 * batches or file by file. Every type holds data only, with no methods, so nothing here checks
 * that the values agree with one another. Each property names its JSON field explicitly. Renaming
 * a C# property keeps the wire format, but editing an attribute string changes it for every
 * client.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

/// <summary>
/// A change held back for the user's approval: the proposed content of TargetPath, the hashes of
/// the file before and after, and the diff between them.
/// </summary>
public sealed class PendingApprovalPatch
{
    /// <summary>
    /// All three identifiers default to empty strings, not null, so an absent one deserializes as
    /// "". Presence checks must test for empty, not just null.
    /// </summary>
    [JsonPropertyName("taskId")]
    public string TaskId { get; set; } = string.Empty;

    [JsonPropertyName("approvalId")]
    public string ApprovalId { get; set; } = string.Empty;

    [JsonPropertyName("patchId")]
    public string PatchId { get; set; } = string.Empty;

    [JsonPropertyName("workspaceRoot")]
    public string WorkspaceRoot { get; set; } = string.Empty;

    [JsonPropertyName("targetPath")]
    public string TargetPath { get; set; } = string.Empty;

    /// <summary>
    /// The hashes are nullable while ProposedContent is not, so a patch can be built without
    /// hashing. Anything comparing OriginalHash or ProposedHash has to handle null on either side.
    /// </summary>
    [JsonPropertyName("originalHash")]
    public string? OriginalHash { get; set; }

    [JsonPropertyName("proposedHash")]
    public string? ProposedHash { get; set; }

    [JsonPropertyName("proposedContent")]
    public string ProposedContent { get; set; } = string.Empty;

    [JsonPropertyName("diff")]
    public string? Diff { get; set; }
}

/// <summary>
/// RiskLevel starts as "low". A payload that omits the field therefore reads as low risk rather
/// than as an empty level.
/// </summary>
public sealed class PatchQualityScore
{
    [JsonPropertyName("score")]
    public double Score { get; set; }

    [JsonPropertyName("riskLevel")]
    public string RiskLevel { get; set; } = "low";

    /// <summary>
    /// An absent list stays an empty array rather than null, so callers can loop over it without a
    /// null check.
    /// </summary>
    [JsonPropertyName("signals")]
    public IReadOnlyList<PatchQualitySignal> Signals { get; set; } = Array.Empty<PatchQualitySignal>();

    /// <summary>
    /// This flag is separate from RiskLevel and Score, and nothing in the type ties them together.
    /// Setting one never changes the others.
    /// </summary>
    [JsonPropertyName("requiresExplicitReview")]
    public bool RequiresExplicitReview { get; set; }
}

/// <summary>
/// One penalty behind a patch quality score: Weight is what it took off the score.
/// </summary>
public sealed class PatchQualitySignal
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("weight")]
    public double Weight { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// A flat coverage result. PatchCoverageReportSummary below repeats the expected and actual lists
/// and adds completeness flags and a breakdown per operation.
/// </summary>
public sealed class PatchCoverageSummary
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("completedOperations")]
    public IReadOnlyList<string> CompletedOperations { get; set; } = Array.Empty<string>();

    [JsonPropertyName("pendingOperations")]
    public IReadOnlyList<string> PendingOperations { get; set; } = Array.Empty<string>();

    [JsonPropertyName("warnings")]
    public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();

    [JsonPropertyName("errors")]
    public IReadOnlyList<string> Errors { get; set; } = Array.Empty<string>();

    [JsonPropertyName("coverageScore")]
    public double CoverageScore { get; set; }

    /// <summary>
    /// Expected and actual files, like the symbol lists that follow, sit side by side so a consumer
    /// can compare them. The type does not compare them itself.
    /// </summary>
    [JsonPropertyName("expectedFiles")]
    public IReadOnlyList<string> ExpectedFiles { get; set; } = Array.Empty<string>();

    [JsonPropertyName("actualChangedFiles")]
    public IReadOnlyList<string> ActualChangedFiles { get; set; } = Array.Empty<string>();

    [JsonPropertyName("expectedSymbols")]
    public IReadOnlyList<string> ExpectedSymbols { get; set; } = Array.Empty<string>();

    [JsonPropertyName("actualTouchedSymbols")]
    public IReadOnlyList<string> ActualTouchedSymbols { get; set; } = Array.Empty<string>();
}

/// <summary>
/// IsComplete, IsPartial and IsUnsafe are independent booleans. Nothing here stops more than one
/// from being true, so readers should not assume exactly one is set.
/// </summary>
public sealed class PatchCoverageReportSummary
{
    [JsonPropertyName("isComplete")]
    public bool IsComplete { get; set; }

    [JsonPropertyName("isPartial")]
    public bool IsPartial { get; set; }

    [JsonPropertyName("isUnsafe")]
    public bool IsUnsafe { get; set; }

    [JsonPropertyName("coverageScore")]
    public double CoverageScore { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("operationResults")]
    public IReadOnlyList<OperationCoverageResultSummary> OperationResults { get; set; } = Array.Empty<OperationCoverageResultSummary>();

    [JsonPropertyName("expectedFiles")]
    public IReadOnlyList<string> ExpectedFiles { get; set; } = Array.Empty<string>();

    [JsonPropertyName("actualChangedFiles")]
    public IReadOnlyList<string> ActualChangedFiles { get; set; } = Array.Empty<string>();

    [JsonPropertyName("expectedSymbols")]
    public IReadOnlyList<string> ExpectedSymbols { get; set; } = Array.Empty<string>();

    [JsonPropertyName("actualTouchedSymbols")]
    public IReadOnlyList<string> ActualTouchedSymbols { get; set; } = Array.Empty<string>();

    [JsonPropertyName("warnings")]
    public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();

    [JsonPropertyName("errors")]
    public IReadOnlyList<string> Errors { get; set; } = Array.Empty<string>();
}

/// <summary>
/// All three counts default to 0 when the JSON omits them, the same as a diff that changes nothing.
/// </summary>
public sealed class DiffStatsSummary
{
    [JsonPropertyName("added")]
    public int Added { get; set; }

    [JsonPropertyName("removed")]
    public int Removed { get; set; }

    [JsonPropertyName("hunks")]
    public int Hunks { get; set; }
}

/// <summary>
/// FailedBatchIndex is nullable, so "no failed batch given" stays apart from a failure at index 0.
/// A plain int would default to 0 and look like a real index.
/// </summary>
public sealed class PatchBatchExecutionSummary
{
    [JsonPropertyName("totalBatches")]
    public int TotalBatches { get; set; }

    [JsonPropertyName("completedBatches")]
    public int CompletedBatches { get; set; }

    [JsonPropertyName("failedBatchIndex")]
    public int? FailedBatchIndex { get; set; }

    [JsonPropertyName("results")]
    public IReadOnlyList<PatchBatchResultSummary> Results { get; set; } = Array.Empty<PatchBatchResultSummary>();
}

/// <summary>
/// Whether one planned operation shows in the patch, and the lines that show it.
/// </summary>
public sealed class OperationCoverageResultSummary
{
    /// <summary>
    /// Satisfied and PartiallySatisfied are separate flags rather than one state field, so a reader
    /// must check both.
    /// </summary>
    [JsonPropertyName("operationId")]
    public string OperationId { get; set; } = string.Empty;

    [JsonPropertyName("operationType")]
    public string OperationType { get; set; } = string.Empty;

    [JsonPropertyName("targetPath")]
    public string TargetPath { get; set; } = string.Empty;

    [JsonPropertyName("targetSymbol")]
    public string? TargetSymbol { get; set; }

    [JsonPropertyName("satisfied")]
    public bool Satisfied { get; set; }

    [JsonPropertyName("partiallySatisfied")]
    public bool PartiallySatisfied { get; set; }

    [JsonPropertyName("evidence")]
    public string Evidence { get; set; } = string.Empty;

    /// <summary>
    /// MissingReason is the only optional text here; Evidence defaults to an empty string instead.
    /// </summary>
    [JsonPropertyName("missingReason")]
    public string? MissingReason { get; set; }

    /// <summary>
    /// Added and removed evidence lines are kept apart so a consumer can show which side of the
    /// diff supports the result.
    /// </summary>
    [JsonPropertyName("addedEvidenceLines")]
    public IReadOnlyList<string> AddedEvidenceLines { get; set; } = Array.Empty<string>();

    [JsonPropertyName("removedEvidenceLines")]
    public IReadOnlyList<string> RemovedEvidenceLines { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Success, Status and Partial are set independently. FailureType and FailureMessage are nullable,
/// so a batch can report no failure detail at all.
/// </summary>
public sealed class PatchBatchResultSummary
{
    [JsonPropertyName("batchIndex")]
    public int BatchIndex { get; set; }

    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("partial")]
    public bool Partial { get; set; }

    [JsonPropertyName("targetPath")]
    public string TargetPath { get; set; } = string.Empty;

    [JsonPropertyName("completedOperations")]
    public IReadOnlyList<string> CompletedOperations { get; set; } = Array.Empty<string>();

    [JsonPropertyName("pendingOperations")]
    public IReadOnlyList<string> PendingOperations { get; set; } = Array.Empty<string>();

    [JsonPropertyName("failureType")]
    public string? FailureType { get; set; }

    [JsonPropertyName("failureMessage")]
    public string? FailureMessage { get; set; }
}

/// <summary>
/// ChangedFiles is a list even though the result is keyed by one Path, so a single file's run can
/// report changes to several files.
/// </summary>
public sealed class PerFileExecutionResult
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("changedFiles")]
    public IReadOnlyList<string> ChangedFiles { get; set; } = Array.Empty<string>();

    [JsonPropertyName("summary")]
    public string? Summary { get; set; }

    [JsonPropertyName("evidence")]
    public IReadOnlyList<string> Evidence { get; set; } = Array.Empty<string>();

    [JsonPropertyName("diagnostics")]
    public IReadOnlyList<string> Diagnostics { get; set; } = Array.Empty<string>();
}

/// <summary>
/// TargetPath is nullable, so an operation does not have to name a file.
/// </summary>
public sealed class ChangePlanOperationSummary
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("targetPath")]
    public string? TargetPath { get; set; }
}
