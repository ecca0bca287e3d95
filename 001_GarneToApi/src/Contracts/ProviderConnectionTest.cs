/*
 * Defines the request sent and the result returned when testing a connection to a model provider,
 * with every JSON name fixed by JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts;

public sealed class ProviderConnectionTestRequest
{
    [JsonPropertyName("providerId")]
    public string ProviderId { get; init; } = string.Empty;

    [JsonPropertyName("apiKey")]
    public string ApiKey { get; init; } = string.Empty;

    [JsonPropertyName("model")]
    public string? Model { get; init; }

    [JsonPropertyName("baseUrl")]
    public string? BaseUrl { get; init; }

    /// <summary>
    /// Header names in the dictionary created here are compared ignoring case, so "Accept" and
    /// "accept" are one entry.
    /// </summary>
    [JsonPropertyName("customHeaders")]
    public Dictionary<string, string> CustomHeaders { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Model and Models default to null when the result is built without them.
/// </summary>
public sealed record ProviderConnectionTestResult(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("providerId")] string ProviderId,
    [property: JsonPropertyName("model")] string? Model = null,
    [property: JsonPropertyName("models")] IReadOnlyList<string>? Models = null);
