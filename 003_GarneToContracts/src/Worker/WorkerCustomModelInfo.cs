namespace GarneTo.Contracts.Worker;

/// <summary>
/// Custom model information for models not in catalog.
/// </summary>
public sealed record WorkerCustomModelInfo(
    [property: System.Text.Json.Serialization.JsonPropertyName("contextWindow")]
    int ContextWindow,
    [property: System.Text.Json.Serialization.JsonPropertyName("maxOutputTokens")]
    int MaxOutputTokens,
    [property: System.Text.Json.Serialization.JsonPropertyName("supportsImages")]
    bool SupportsImages,
    [property: System.Text.Json.Serialization.JsonPropertyName("supportsReasoning")]
    bool SupportsReasoning = false,
    [property: System.Text.Json.Serialization.JsonPropertyName("inputPricePerMillion"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    decimal? InputPricePerMillion = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("outputPricePerMillion"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    decimal? OutputPricePerMillion = null);
