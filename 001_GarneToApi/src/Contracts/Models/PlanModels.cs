/*
 * Describes planned agent work and its outcome: a plan step with the prompt that executes it, the
 * result one step yields, and narration records of decisions and demo login details. PlanStep and
 * its Prompt both carry TargetPath, Action, Scope and Context. The same fact can therefore appear
 * twice, and these types do not keep the copies in step.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

/// <summary>
/// One step of an execution plan: the plan text, the prompt that carries it out and the file it
/// targets. Action is "modify" or "generate".
/// </summary>
public sealed class PlanStep
{
    [JsonPropertyName("plan")]
    public string Plan { get; set; } = string.Empty;

    /// <summary>
    /// Prompt defaults to a new instance, so a step deserialized without "prompt" still has one to
    /// read.
    /// </summary>
    [JsonPropertyName("prompt")]
    public PlanStepExecutionPrompt Prompt { get; set; } = new();

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("targetPath")]
    public string? TargetPath { get; set; }

    /// <summary>
    /// Action is a non-null string on the step but nullable on PlanStepExecutionPrompt.
    /// </summary>
    [JsonPropertyName("action")]
    public string Action { get; set; } = string.Empty;

    [JsonPropertyName("scope")]
    public string? Scope { get; set; }

    [JsonPropertyName("context")]
    public string? Context { get; set; }

    [JsonPropertyName("feature")]
    public string? Feature { get; set; }

    [JsonPropertyName("narration")]
    public string? Narration { get; set; }
}

public sealed class PlanStepExecutionPrompt
{
    [JsonPropertyName("targetPath")]
    public string? TargetPath { get; set; }

    [JsonPropertyName("action")]
    public string? Action { get; set; }

    [JsonPropertyName("instruction")]
    public string? Instruction { get; set; }

    [JsonPropertyName("scope")]
    public string? Scope { get; set; }

    [JsonPropertyName("context")]
    public string? Context { get; set; }

    [JsonPropertyName("memberName")]
    public string? MemberName { get; set; }

    [JsonPropertyName("memberSignatureHint")]
    public string? MemberSignatureHint { get; set; }

    /// <summary>
    /// AllowedFiles defaults to an empty array. An absent list and an empty list look the same
    /// here.
    /// </summary>
    [JsonPropertyName("allowedFiles")]
    public IReadOnlyList<string> AllowedFiles { get; set; } = Array.Empty<string>();
}

/// <summary>
/// What executing one plan step produced.
/// </summary>
public sealed class PlanStepResult
{
    /// <summary>
    /// Type is required text that defaults to empty. Action, TargetPath and Description are
    /// optional.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("action")]
    public string? Action { get; set; }

    [JsonPropertyName("targetPath")]
    public string? TargetPath { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;

    [JsonPropertyName("diff")]
    public string? Diff { get; set; }

    /// <summary>
    /// Both line counts default to 0 when absent, and NoChangesDetected is a separate flag rather
    /// than being derived from them.
    /// </summary>
    [JsonPropertyName("changedOldLineCount")]
    public int ChangedOldLineCount { get; set; }

    [JsonPropertyName("changedNewLineCount")]
    public int ChangedNewLineCount { get; set; }

    [JsonPropertyName("noChangesDetected")]
    public bool NoChangesDetected { get; set; }

    [JsonPropertyName("requiresExplicitReview")]
    public bool RequiresExplicitReview { get; set; }
}

/// <summary>
/// A choice offered with a clarifying question: Label is shown, Value is sent back as the answer.
/// </summary>
public sealed record ClarificationOption(
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("description")] string? Description = null);

public sealed class NarrationPlanStep
{
}

/// <summary>
/// Because and Alternatives are nullable, so a decision can be recorded with only its question and
/// chosen answer.
/// </summary>
public sealed class NarrationDecision
{
    [JsonPropertyName("question")]
    public string Question { get; set; } = string.Empty;

    [JsonPropertyName("chosen")]
    public string Chosen { get; set; } = string.Empty;

    [JsonPropertyName("because")]
    public string? Because { get; set; }

    [JsonPropertyName("alternatives")]
    public IReadOnlyList<string>? Alternatives { get; set; }
}

/// <summary>
/// Username and Password default to empty strings; Note is optional.
/// </summary>
public sealed class NarrationDemoLogin
{
    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}

/// <summary>
/// Why the agent did what it did, shown beside the result.
/// </summary>
public sealed class AgentRationale
{
}
