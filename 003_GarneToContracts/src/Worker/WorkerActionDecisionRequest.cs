/*
 * Carries a decision on a worker action as JSON, with every property name fixed by attribute.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

/// <summary>
/// Grant defaults to "once" when not passed, and feedback and excludedPromotionIds are left out of
/// the written JSON while null.
/// </summary>
public sealed record WorkerActionDecisionRequest(
    [property: JsonPropertyName("decision")] string Decision,
    [property: JsonPropertyName("grant")] string Grant = "once",
    [property: JsonPropertyName("feedback")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Feedback = null,
    [property: JsonPropertyName("excludedPromotionIds")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? ExcludedPromotionIds = null);
