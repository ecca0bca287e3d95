/*
 * Reports the result of a decision on a worker action as JSON: the action id, the approval flag
 * and a source string.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

/// <summary>
/// Feedback is omitted from the written JSON when null.
/// </summary>
public sealed record WorkerActionDecisionResponse(
    [property: JsonPropertyName("actionId")] string ActionId,
    [property: JsonPropertyName("approved")] bool Approved,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("feedback")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Feedback = null);
