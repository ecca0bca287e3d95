/*
 * Reports how a change was validated, as JSON. ValidationSummary gathers baseline and new
 * diagnostic counts, whether build and tests were required, ran and passed, the repair pass
 * counts, the errors, the ValidationCommandExecution entries for each tool command, and the
 * recommended files and suggested fixes. WorkflowExecutionSummary is a separate record giving an
 * execution stage, whether a plan and validation are required, and an optional delegated task id.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class ValidationSummary
{
    /// <summary>
    /// The nullable flags and counts stay null when not set, so a consumer can tell a step that
    /// never reported apart from one that reported false or zero.
    /// </summary>
    [JsonPropertyName("patchValidated")]
    public bool? PatchValidated { get; init; }

    [JsonPropertyName("baselineBuildPassed")]
    public bool? BaselineBuildPassed { get; init; }

    [JsonPropertyName("baselineDiagnosticsCount")]
    public int? BaselineDiagnosticsCount { get; init; }

    [JsonPropertyName("newDiagnosticsCount")]
    public int? NewDiagnosticsCount { get; init; }

    [JsonPropertyName("preExistingDiagnosticsCount")]
    public int? PreExistingDiagnosticsCount { get; init; }

    [JsonPropertyName("diagnosticsInChangedFilesCount")]
    public int? DiagnosticsInChangedFilesCount { get; init; }

    [JsonPropertyName("diagnosticDiffClassification")]
    public string? DiagnosticDiffClassification { get; init; }

    [JsonPropertyName("buildRequired")]
    public bool? BuildRequired { get; init; }

    [JsonPropertyName("buildRan")]
    public bool? BuildRan { get; init; }

    [JsonPropertyName("buildPassed")]
    public bool? BuildPassed { get; init; }

    [JsonPropertyName("testRequired")]
    public bool? TestRequired { get; init; }

    [JsonPropertyName("testRan")]
    public bool? TestRan { get; init; }

    [JsonPropertyName("testPassed")]
    public bool? TestPassed { get; init; }

    [JsonPropertyName("diagnosticsCount")]
    public int? DiagnosticsCount { get; init; }

    /// <summary>
    /// Unlike the fields above, Success and the repair pass counts are not nullable and default to
    /// false and 0 when not set.
    /// </summary>
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("repairPasses")]
    public int RepairPasses { get; init; }

    [JsonPropertyName("maxRepairPasses")]
    public int MaxRepairPasses { get; init; }

    [JsonPropertyName("errors")]
    public IReadOnlyList<ValidationDiagnosticError> Errors { get; init; } = Array.Empty<ValidationDiagnosticError>();

    [JsonPropertyName("commands")]
    public IReadOnlyList<ValidationCommandExecution> Commands { get; init; } = Array.Empty<ValidationCommandExecution>();

    [JsonPropertyName("recommendedFiles")]
    public IReadOnlyList<string> RecommendedFiles { get; init; } = Array.Empty<string>();

    [JsonPropertyName("suggestedFixes")]
    public IReadOnlyList<string> SuggestedFixes { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Records one tool command with its working directory, exit code and standard output and error
/// text.
/// </summary>
public sealed class ValidationCommandExecution
{
    [JsonPropertyName("tool")]
    public string Tool { get; init; } = string.Empty;

    [JsonPropertyName("command")]
    public string Command { get; init; } = string.Empty;

    [JsonPropertyName("workingDirectory")]
    public string WorkingDirectory { get; init; } = string.Empty;

    [JsonPropertyName("exitCode")]
    public int ExitCode { get; init; }

    [JsonPropertyName("stdout")]
    public string StdOut { get; init; } = string.Empty;

    [JsonPropertyName("stderr")]
    public string StdErr { get; init; } = string.Empty;
}

/// <summary>
/// Because this is a record, two instances with equal property values compare equal. Its JSON keys
/// use snake_case, unlike the camelCase keys of the other types here.
/// </summary>
public sealed record WorkflowExecutionSummary
{
    /// <summary>
    /// ExecutionStage has no initializer, so it stays null unless an object initializer or the
    /// deserializer sets it.
    /// </summary>
    [JsonPropertyName("execution_stage")]
    public string ExecutionStage { get; init; }

    [JsonPropertyName("plan_required")]
    public bool PlanRequired { get; init; }

    [JsonPropertyName("validation_required")]
    public bool ValidationRequired { get; init; }

    [JsonPropertyName("delegated_task_id")]
    public string? DelegatedTaskId { get; init; }
}
