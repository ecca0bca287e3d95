using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

/// <summary>
/// Bootstrap context handed to the worker.
/// </summary>
public sealed record WorkerBootstrapRequest(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("parentProcessId")] int ParentProcessId,
    [property: JsonPropertyName("cloudBaseUrl")] string CloudBaseUrl,
    [property: JsonPropertyName("dataDirectory")] string DataDirectory,
    [property: JsonPropertyName("launchSecret")] string LaunchSecret,
    [property: JsonPropertyName("clientName")] string ClientName,
    [property: JsonPropertyName("clientVersion")] string ClientVersion);

/// <summary>
/// Live session access-token handoff payload.
/// </summary>
public sealed record WorkerSessionTokenRequest(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc);
