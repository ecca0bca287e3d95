/*
 * Holds a change-planning outcome: a success flag, an optional plan, and a clarification flag with
 * its optional message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarneTo.Api.Core.Agent.Patching.Planning;

public sealed class ChangePlanResult
{
    public bool Success { get; init; }
    public ChangePlan? Plan { get; init; }
    public bool RequiresClarification { get; init; }
    public string? ClarificationMessage { get; init; }
}
