using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

/// <summary>
/// Success response for loopback worker session and provider requests.
/// </summary>
/// <param name="Accepted">Indicates whether the request was accepted.</param>
/// <param name="ExpiresAtUtc">UTC expiration timestamp.</param>
public sealed record WorkerSessionTokenResponse(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Status response for loopback worker session and provider requests.
/// </summary>
public sealed record WorkerSessionStatusResponse(
    [property: JsonPropertyName("available")] bool Available,
    [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset? ExpiresAtUtc,
    [property: JsonPropertyName("providerIds")] IReadOnlyList<string>? ProviderIds = null,
    [property: JsonPropertyName("activeProviderId")] string? ActiveProviderId = null);

/// <summary>
/// Request payload for transient provider credential transfer.
/// </summary>
/// <param name="ProviderId">Selected provider identifier.</param>
/// <param name="ApiKey">Raw provider key value.</param>
/// <param name="MakeActive">Whether this provider should become the active provider.</param>
public sealed record WorkerProviderCredentialRequest(
    [property: JsonPropertyName("providerId")] string ProviderId,
    [property: JsonPropertyName("apiKey")] string ApiKey,
    [property: JsonPropertyName("makeActive")] bool MakeActive = false);

/// <summary>
/// Success response for a transient provider credential transfer.
/// </summary>
public sealed record WorkerProviderCredentialResponse(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("providerId")] string ProviderId,
    [property: JsonPropertyName("configured")] bool Configured,
    [property: JsonPropertyName("activeProviderId")] string ActiveProviderId);
