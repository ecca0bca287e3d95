/*
 * Models a provider connection as an id, kind and display name with an optional base URL and
 * custom headers. Each header pairs a name with a value-secret reference string.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

public sealed record WorkerProviderConnection(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("baseUrl")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? BaseUrl = null,
    [property: JsonPropertyName("customHeaders")] IReadOnlyList<WorkerCustomHeader>? CustomHeaders = null);

public sealed record WorkerCustomHeader(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("valueSecretRef")] string ValueSecretRef);
