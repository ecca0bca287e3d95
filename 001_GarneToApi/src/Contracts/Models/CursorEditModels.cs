/*
 * Carries a one-file edit request and its answer. The client sends the full file text, a cursor
 * position, and optionally a selection, instruction, language and provider choice. It gets back an
 * operation name, the produced content and response metadata.
 */
using System.Text.Json.Serialization;
using GarneTo.Api.Contracts;

namespace GarneTo.Api.Contracts.Models;

/// <summary>
/// A small edit at the cursor (or of the selection, when one is sent) of one open file.
/// </summary>
public sealed class CursorEditRequest
{
    [JsonPropertyName("fileContent")]
    public string FileContent { get; set; } = string.Empty;

    [JsonPropertyName("cursorPosition")]
    public InlineCursorPosition CursorPosition { get; set; } = new();

    [JsonPropertyName("selection")]
    public AgentIdeSelectionContext? Selection { get; set; }

    [JsonPropertyName("instruction")]
    public string? Instruction { get; set; }

    [JsonPropertyName("language")]
    public string? Language { get; set; }

    /// <summary>
    /// Left out of the JSON, this reads as false, so the client has to ask for the local path
    /// outright.
    /// </summary>
    [JsonPropertyName("useLocal")]
    public bool UseLocal { get; set; }

    [JsonPropertyName("providerSelection")]
    public AgentProviderSelection? ProviderSelection { get; set; }
}

public sealed class CursorEditResponse
{
    [JsonPropertyName("operation")]
    public string Operation { get; set; } = string.Empty;

    [JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;

    [JsonPropertyName("metadata")]
    public ResponseMetadata Metadata { get; set; } = new();
}
