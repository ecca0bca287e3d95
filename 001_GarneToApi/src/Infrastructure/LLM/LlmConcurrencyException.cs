namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// A synchronous execution could not reserve provider capacity before its deadline.
/// It represents backpressure for the current caller, not failure of an already persisted run.
/// </summary>
public sealed class LlmConcurrencyException : TimeoutException
{
    /// <summary>
    /// Derives from TimeoutException so callers catching timeouts also see capacity failures.
    /// </summary>
    public LlmConcurrencyException(
        LlmConcurrencyFailure failure,
        string providerId,
        TimeSpan timeout,
        Exception? innerException = null)
        : base(BuildMessage(failure, providerId, timeout), innerException)
    {
        Failure = failure;
        ProviderId = providerId;
        Timeout = timeout;
    }

    public LlmConcurrencyFailure Failure { get; }

    public string ProviderId { get; }

    public TimeSpan Timeout { get; }

    private static string BuildMessage(
        LlmConcurrencyFailure failure,
        string providerId,
        TimeSpan timeout)
    {
        // Only QueueTimeout gets the "busy" wording; every other failure kind is reported as a generation
        // timeout. Seconds are rounded, so 29.6 shows as 30.
        return failure switch
        {
            LlmConcurrencyFailure.QueueTimeout =>
                $"The {providerId} model is busy. Please retry shortly (queue timeout after {timeout.TotalSeconds:0} seconds).",
            _ =>
                $"The {providerId} model request exceeded {timeout.TotalSeconds:0} seconds and was cancelled. Please retry.",
        };
    }
}
