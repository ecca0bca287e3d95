/*
 * Describes an inline suggestion request: the full file text, a cursor position, a language, an
 * optional trigger kind and provider choice, and a local flag.
 */
using System.Text.Json.Serialization;
using GarneTo.Api.Contracts;

namespace GarneTo.Api.Contracts.Models;

/// <summary>
/// Settable properties for request binding. ProviderSelection may be left out: the run's provider
/// is used then.
/// </summary>
public sealed class InlineSuggestionRequest
{
    [JsonPropertyName("fileContent")]
    public string FileContent { get; set; } = string.Empty;

    [JsonPropertyName("cursorPosition")]
    public InlineCursorPosition CursorPosition { get; set; } = new();

    [JsonPropertyName("language")]
    public string Language { get; set; } = string.Empty;

    [JsonPropertyName("triggerKind")]
    public string? TriggerKind { get; set; }

    [JsonPropertyName("useLocal")]
    public bool UseLocal { get; set; }

    [JsonPropertyName("providerSelection")]
    public AgentProviderSelection? ProviderSelection { get; set; }
}

public sealed class InlineCursorPosition
{
    [JsonPropertyName("line")]
    public int Line { get; set; }

    [JsonPropertyName("column")]
    public int Column { get; set; }
}
