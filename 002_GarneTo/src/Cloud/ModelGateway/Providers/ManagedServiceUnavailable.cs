namespace GarneTo.Cloud.ModelGateway.Providers;

/// <summary>
/// The managed service-unavailable terminal code/message and the account-failure classification
/// of a given provider status.
/// </summary>
public static class ManagedServiceUnavailable
{
    public const string Code = "managed_service_unavailable";

    public const string Message =
        "The GarneTo model service is temporarily unavailable. You were not charged; please try again shortly.";

    public const string BalanceExhausted = "ProviderBalanceExhausted";

    public const string AuthFailure = "ProviderAuthFailure";

    /// <summary>
    /// Maps 402 to BalanceExhausted and 401/403 to AuthFailure; any other status is not an
    /// account failure.
    /// </summary>
    public static string? AccountFailureFor(int statusCode) => statusCode switch
    {
        402 => BalanceExhausted,
        401 or 403 => AuthFailure,
        _ => null
    };

    /// <summary>
    /// Exception for a provider HTTP failure, tagging account failures (402/401/403) on the
    /// exception <c>Data["FailureType"]</c>.
    /// </summary>
    public static InvalidOperationException Failure(int statusCode, string message)
    {
        var exception = new InvalidOperationException(message);

        // Only 402, 401 and 403 tag the exception; other statuses give an untagged exception that
        // IsAccountFailure reports as false.
        if (AccountFailureFor(statusCode) is { } type)
        {
            // The tag lives in Data so it survives wrapping; IsAccountFailure walks inner
            // exceptions to find it.
            exception.Data["FailureType"] = type;
        }

        return exception;
    }

    /// <summary>
    /// True when the error — or ANY exception in its inner chain — carries an account-failure
    /// <c>Data["FailureType"]</c> (ProviderBalanceExhausted / ProviderAuthFailure).
    /// </summary>
    public static bool IsAccountFailure(Exception exception)
    {
        // Checks the outer exception first, then each InnerException until null, so a tagged
        // failure wrapped by other layers still counts.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            // Only the two account-failure strings match, compared ordinally and case-sensitively;
            // a non-string or different value in Data is ignored.
            if (current.Data["FailureType"] is string type
                && (string.Equals(type, BalanceExhausted, StringComparison.Ordinal)
                    || string.Equals(type, AuthFailure, StringComparison.Ordinal)))
            {
                return true;
            }
        }

        return false;
    }
}

/// <summary>
/// A provider service-unavailable failure carrying the managed service-unavailable message.
/// </summary>
public sealed class ManagedServiceUnavailableException : InvalidOperationException
{
    /// <summary>
    /// The message is always the fixed managed text; the provider's own error, if any, is kept only
    /// as the inner exception.
    /// </summary>
    public ManagedServiceUnavailableException(Exception? inner)
        : base(ManagedServiceUnavailable.Message, inner)
    {
    }
}
