using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

/// <summary>
/// The editor action that started a request (a code action, a lens), with the selection and
/// symbol it was invoked on.
/// </summary>
public sealed class AgentIdeActionContext
{
    [JsonPropertyName("actionId")]
    public string ActionId { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("source")]
    public string? Source { get; set; }

    [JsonPropertyName("targetPath")]
    public string? TargetPath { get; set; }

    [JsonPropertyName("selection")]
    public AgentIdeSelectionContext? Selection { get; set; }

    [JsonPropertyName("symbol")]
    public AgentIdeSymbolContext? Symbol { get; set; }
}

public sealed class AgentIdeSymbolContext
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("kind")]
    public string? Kind { get; set; }

    [JsonPropertyName("startLine")]
    public int StartLine { get; set; }

    [JsonPropertyName("endLine")]
    public int EndLine { get; set; }
}
