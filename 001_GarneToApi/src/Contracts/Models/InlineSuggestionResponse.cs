/*
 * Returns a suggestion string with response metadata, which defaults to a new instance rather than
 * null.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class InlineSuggestionResponse
{
    [JsonPropertyName("suggestion")]
    public string Suggestion { get; set; } = string.Empty;

    [JsonPropertyName("metadata")]
    public ResponseMetadata Metadata { get; set; } = new();
}
