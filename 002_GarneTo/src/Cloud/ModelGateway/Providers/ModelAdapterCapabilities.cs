namespace GarneTo.Cloud.ModelGateway.Providers;

/// <summary>
/// Medium is the router's default when neither the caller nor the request names a level. Request
/// text parses case-insensitively.
/// </summary>
public enum CloudReasoningLevel
{
    None,
    Low,
    Medium,
    High,
    Max,
}

/// <summary>
/// Gateway-native provider contract. Provider DTOs never leak outside an adapter; the gateway only
/// exchanges canonical messages, capability results, usage, and provider-neutral errors.
/// Returning a result is an invocation attempt, not a quality claim.
/// </summary>
public interface ICloudModelProvider
{
    string ProviderId { get; }

    Task<CloudModelResult> ExecuteAsync(CloudModelCall call, CancellationToken cancellationToken = default);

    /// <summary>Yields incremental content/usage as they arrive instead of buffering the whole reply.</summary>
    IAsyncEnumerable<CloudModelStreamChunk> ExecuteStreamAsync(CloudModelCall call, CancellationToken cancellationToken = default);
}
