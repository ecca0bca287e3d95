namespace GarneTo.Contracts.Worker;

/// <summary>
/// Instruction documents resolved from project and global scope.
/// </summary>
public sealed record WorkerInstructions(
    [property: System.Text.Json.Serialization.JsonPropertyName("global"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? Global = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("responseLanguage"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? ResponseLanguage = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("enabledRulePaths")]
    IReadOnlyList<string>? EnabledRulePaths = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("enabledExternalRuleFiles")]
    IReadOnlyList<string>? EnabledExternalRuleFiles = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("globalRules")]
    IReadOnlyList<WorkerGlobalRule>? GlobalRules = null);

/// <summary>
/// Global worker rule.
/// </summary>
public sealed record WorkerGlobalRule(
    [property: System.Text.Json.Serialization.JsonPropertyName("name")]
    string Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("content")]
    string Content);
