/*
 * Describes a corpus of golden task scenarios and the request that runs them. Each scenario gives
 * a prompt, scope, expected and forbidden files, expected build and test results, optional task
 * settings and diagnostics, and how far the results may vary. Nested objects default to fresh
 * instances, so a sparse scenario still has all of them.
 */
using System.Text.Json.Serialization;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Contracts.Models;

public sealed class GoldenTaskCorpusDocument
{
    /// <summary>
    /// SchemaVersion falls back to "1.0" when absent, while GeneratedAtUtc stays null.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; init; } = "1.0";

    [JsonPropertyName("generatedAtUtc")]
    public DateTimeOffset? GeneratedAtUtc { get; init; }

    [JsonPropertyName("scenarios")]
    public IReadOnlyList<GoldenTaskScenario> Scenarios { get; init; } = Array.Empty<GoldenTaskScenario>();
}

public sealed class GoldenTaskScenario
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("category")]
    public GoldenTaskCategory Category { get; init; }

    [JsonPropertyName("prompt")]
    public string Prompt { get; init; } = string.Empty;

    [JsonPropertyName("scope")]
    public IReadOnlyList<string> Scope { get; init; } = Array.Empty<string>();

    [JsonPropertyName("expectedFiles")]
    public IReadOnlyList<string> ExpectedFiles { get; init; } = Array.Empty<string>();

    [JsonPropertyName("forbiddenFiles")]
    public IReadOnlyList<string> ForbiddenFiles { get; init; } = Array.Empty<string>();

    [JsonPropertyName("expectedOutcome")]
    public GoldenTaskExpectedOutcome ExpectedOutcome { get; init; } = new();

    /// <summary>
    /// TaskType and TargetPath are optional and stay null unless given; UseLocal defaults to false.
    /// </summary>
    [JsonPropertyName("taskType")]
    public TaskType? TaskType { get; init; }

    [JsonPropertyName("targetPath")]
    public string? TargetPath { get; init; }

    [JsonPropertyName("useLocal")]
    public bool UseLocal { get; init; }

    [JsonPropertyName("diagnostics")]
    public IReadOnlyList<WorkspaceDiagnostic> Diagnostics { get; init; } = Array.Empty<WorkspaceDiagnostic>();

    [JsonPropertyName("allowedVariation")]
    public GoldenTaskAllowedVariation AllowedVariation { get; init; } = new();
}

/// <summary>
/// Both outcomes default to true, so a scenario without expectedOutcome expects a passing build and
/// passing tests.
/// </summary>
public sealed class GoldenTaskExpectedOutcome
{
    [JsonPropertyName("buildPassed")]
    public bool BuildPassed { get; init; } = true;

    [JsonPropertyName("testsPassed")]
    public bool TestsPassed { get; init; } = true;
}

/// <summary>
/// By default no exact diff is required, extra changes inside the scope are allowed, and no
/// additional files are listed.
/// </summary>
public sealed class GoldenTaskAllowedVariation
{
    [JsonPropertyName("exactDiffRequired")]
    public bool ExactDiffRequired { get; init; }

    [JsonPropertyName("allowAdditionalChangesWithinScope")]
    public bool AllowAdditionalChangesWithinScope { get; init; } = true;

    [JsonPropertyName("allowedAdditionalChangedFiles")]
    public IReadOnlyList<string> AllowedAdditionalChangedFiles { get; init; } = Array.Empty<string>();
}

/// <summary>
/// CorpusPath and WorkspaceRoot may be null, the filter lists start empty, and ContinueOnFailure
/// starts as true.
/// </summary>
public sealed class GoldenTaskCorpusRunRequest
{
    [JsonPropertyName("corpusPath")]
    public string? CorpusPath { get; init; }

    [JsonPropertyName("workspaceRoot")]
    public string? WorkspaceRoot { get; init; }

    [JsonPropertyName("scenarioIds")]
    public IReadOnlyList<string> ScenarioIds { get; init; } = Array.Empty<string>();

    [JsonPropertyName("categories")]
    public IReadOnlyList<GoldenTaskCategory> Categories { get; init; } = Array.Empty<GoldenTaskCategory>();

    [JsonPropertyName("continueOnFailure")]
    public bool ContinueOnFailure { get; init; } = true;
}
