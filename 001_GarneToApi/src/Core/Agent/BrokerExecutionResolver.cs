using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Build;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>The stage names a run reports as its current step while it builds or runs a command.</summary>
public static class AgentStages
{
    public const string BuildPreflight = "build_preflight";
    public const string BuildPreflightFailed = "build_preflight_failed";
    public const string ExecutingTool = "executing_tool";
}

/// <summary>
/// Turns how a command will run (or why it cannot) into the resolution a response carries and the
/// plain message the user is shown.
/// </summary>
public static class BrokerExecutionResolver
{
    public static (BuildExecutionResolution Resolution, string Message) CreateFailureResolution(
        string input,
        IReadOnlyList<string> reasons,
        bool retryRecommended,
        string lastAttemptedStep)
        => FromPreflight(input, new BuildExecutionResolution(false, [], reasons, retryRecommended, lastAttemptedStep));

    public static (BuildExecutionResolution Resolution, string Message) FromPreflight(string input, BuildExecutionResolution resolution)
    {
        if (resolution.Executable)
        {
            return (resolution, resolution.Commands.Count == 0
                ? $"Ready to run `{input}`."
                : $"Ready to run `{input}`: {string.Join("; ", resolution.Commands)}.");
        }

        var message = $"`{input}` cannot run: {string.Join(" ", resolution.Reasons)}";
        return (resolution, resolution.RetryRecommended ? message + " Retry once that is resolved." : message);
    }
}

/// <summary>The execution facts a response carries for a task type.</summary>
public sealed record AgentResponseMetadata(TaskType TaskType, BuildExecutionResolution Resolution)
{
    public static AgentResponseMetadata Build(TaskType taskType, BuildExecutionResolution resolution) => new(taskType, resolution);

    /// <summary>A command that cannot run is explained from its reasons, not by the model.</summary>
    public static bool RequiresDeterministicExplanation(AgentResponseMetadata metadata) => !metadata.Resolution.Executable;

    public static AgentResponse ApplyBrokerResolution(AgentResponse response, BuildExecutionResolution resolution)
    {
        response.ExecutionResolution = resolution;
        if (!resolution.Executable)
        {
            response.FailureStage ??= resolution.LastAttemptedStep;
            response.CanRetry ??= resolution.RetryRecommended;
        }

        return response;
    }

    /// <summary>A response without a resolution gets one read from its own status and content.</summary>
    public static AgentResponse EnsureBrokerResolution(AgentResponse response)
    {
        if (response.ExecutionResolution is not null)
        {
            return response;
        }

        var failed = string.Equals(response.Status, "Failed", StringComparison.OrdinalIgnoreCase);
        var reason = response.Content.Split('\n', 2)[0].Trim();
        return ApplyBrokerResolution(
            response,
            new BuildExecutionResolution(!failed, [], failed && reason.Length > 0 ? [reason] : [], LastAttemptedStep: response.FailureStage));
    }
}

public static class BuildPreflightPayloadAdapter
{
    /// <summary>The preflight as the JSON payload of its pass/fail event.</summary>
    public static string CreateEventData(BuildPreflightResult preflight)
        => JsonSerializer.Serialize(new
        {
            executionReady = preflight.ExecutionReady,
            buildUnits = preflight.BuildUnits,
            commands = preflight.ExecutionResolution?.Commands ?? [],
            reasons = preflight.ExecutionResolution?.Reasons ?? [],
        });
}
