namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// One place that decides what a provider failure *is*.
///
/// Retry policy, serving the request from another provider, and the message the user reads must all
/// agree: a balance problem is terminal and its own diagnostics say why ("your DeepSeek account has
/// run out of balance") rather than "there is no configured provider".
/// </summary>
public static class ProviderFailureClassification
{
    /// <summary>
    /// Terminal, and reported with the provider's name so users are told to top up their balance
    /// rather than to configure a provider.
    /// </summary>
    public const string BalanceExhausted = "ProviderBalanceExhausted";

    /// <summary>The provider did not accept the key.</summary>
    public const string AuthFailure = "ProviderAuthFailure";
    /// <summary>
    /// Terminal: resending the same request body cannot change the outcome.
    /// </summary>
    public const string InvalidRequest = "ProviderInvalidRequest";

    /// <summary>Retriable failures.</summary>
    public const string RateLimited = "ProviderRateLimited";
    /// <summary>
    /// Any 5xx maps here, so server errors are retried like overload.
    /// </summary>
    public const string Overloaded = "ProviderOverloaded";
    public const string Timeout = "ProviderTimeout";

    /// <summary>Sign-in required to forward to the managed service. Terminal, never confused with a key.</summary>
    public const string AccountRequired = "AccountRequired";

    /// <summary>
    /// The managed service could not complete the request. Distinct from a provider failure: <em>we</em> could not
    /// reach a provider, so there is nothing for the caller to fix and no provider to name.
    /// </summary>
    public const string ManagedServiceUnavailable = "ManagedServiceUnavailable";

    /// <summary>The machine-readable code carried to the client with an <see cref="ManagedServiceUnavailable"/> error.</summary>
    public const string ManagedServiceUnavailableCode = "managed_service_unavailable";

    /// <summary>
    /// Maps a provider HTTP status to a failure type, or <c>null</c> when the status says nothing definite.
    /// </summary>
    public static string? FromStatusCode(int statusCode) => statusCode switch
    {
        // 402 is how DeepSeek signals "insufficient balance" explicitly.
        402 => BalanceExhausted,
        // 403 most often means a proxy/safety denial rather than a key, but treating it as terminal
        // is right: retrying a denied request against the same provider cannot succeed.
        401 or 403 => AuthFailure,
        400 or 404 or 413 or 422 => InvalidRequest,
        408 => Timeout,
        429 => RateLimited,
        >= 500 and <= 599 => Overloaded,
        _ => null
    };

    /// <summary>
    /// True for failures no amount of retrying, local or server-side, will fix. These must surface
    /// immediately.
    /// </summary>
    public static bool IsTerminal(string? failureType) =>
        failureType is BalanceExhausted or AuthFailure or InvalidRequest or ManagedServiceUnavailable or AccountRequired;

    /// <summary>
    /// True for failures a retry may clear: a retriable FailureType (rate limit, overload, timeout),
    /// a time-out, a dropped connection or a retriable HTTP status, anywhere in the chain.
    /// Cancellation is not transient.
    /// </summary>
    public static bool IsTransient(Exception exception) => exception switch
    {
        TaskCanceledException => false,
        TimeoutException or IOException => true,
        _ when (exception.Data["FailureType"] as string) is RateLimited or Overloaded or Timeout => true,
        HttpRequestException http => http.StatusCode is null || FromStatusCode((int)http.StatusCode.Value) is RateLimited or Overloaded or Timeout,
        _ => exception.InnerException is not null && IsTransient(exception.InnerException)
    };

    /// <summary>
    /// A status with no mapping, such as 302, leaves FailureType unset, and UserReason then returns
    /// null for this exception.
    /// </summary>
    public static InvalidOperationException Failure(int statusCode, string message, string? provider = null)
    {
        var exception = new InvalidOperationException(message);
        var type = FromStatusCode(statusCode);
        if (type is not null) exception.Data["FailureType"] = type;
        if (!string.IsNullOrWhiteSpace(provider)) exception.Data["Provider"] = provider;
        return exception;
    }

    /// <summary>
    /// A user-readable reason derived from the exception that reached the top of the pipeline, or null
    /// when the failure carries no classification worth surfacing.
    ///
    /// The cause may be on <see cref="Exception.InnerException"/>, so the whole chain is walked.
    /// </summary>
    public static string? UserReason(Exception exception)
    {
        // The outermost exception that carries a handled FailureType wins. Types that are not
        // handled, such as RateLimited, fall through to the inner exceptions.
        for (var candidate = exception; candidate is not null; candidate = candidate.InnerException)
        {
            // Falls back to a generic label when the provider is unknown, so the sentence still
            // reads correctly.
            var provider = candidate.Data["Provider"] as string ?? "model provider";
            switch (candidate.Data["FailureType"] as string)
            {
                case BalanceExhausted:
                    return $"your {provider} account has run out of balance. Top it up with {provider}, or choose another model in Settings.";
                case AuthFailure:
                    return $"{provider} did not accept your API key. Check the key in Settings.";
                case ManagedServiceUnavailable or AccountRequired:
                    return candidate.Message;
            }
        }
        return null;
    }
}
