namespace GarneTo.Contracts.Worker;

/// <summary>
/// Logical model role binding used by turn processing.
/// </summary>
public sealed record WorkerRoleModel(
    [property: System.Text.Json.Serialization.JsonPropertyName("connectionId"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? ConnectionId = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("modelId"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? ModelId = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("customModel"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    WorkerCustomModelInfo? CustomModel = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("reasoningEffort"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? ReasoningEffort = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("maxOutputTokens"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    int? MaxOutputTokens = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("temperature"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    double? Temperature = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("roleInstructions"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? RoleInstructions = null);
