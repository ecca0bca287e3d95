/*
 * Plan steps read from the "steps" JSON field; Content is always empty and is excluded from
 * serialization.
 */
namespace GarneTo.Api.Core.Agent.Models;

using System.Text.Json.Serialization;
using GarneTo.Api.Contracts.Models;

public sealed record PlanResult(
    [property: JsonPropertyName("steps")] IReadOnlyList<PlanStep> Steps) :
    IAgentExecutionResult
{
    [JsonIgnore] public string Content => string.Empty;
}
