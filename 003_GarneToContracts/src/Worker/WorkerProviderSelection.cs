/*
 * Names the provider chosen for the worker as JSON, with a flag for using its own key.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

/// <summary>
/// The model id defaults to null and is then left out of the written JSON.
/// </summary>
public sealed record WorkerProviderSelection(
    [property: JsonPropertyName("providerId")] string ProviderId,
    [property: JsonPropertyName("useOwnKey")] bool UseOwnKey,
    [property: JsonPropertyName("modelId")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ModelId = null);
