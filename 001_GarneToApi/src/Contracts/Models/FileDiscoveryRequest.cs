/*
 * Binds a file-discovery call as a prompt plus an optional result cap, where null MaxResults means
 * no cap was given.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class FileDiscoveryRequest
{
    [JsonPropertyName("prompt")]
    public string Prompt { get; set; } = string.Empty;

    [JsonPropertyName("maxResults")]
    public int? MaxResults { get; set; }
}
