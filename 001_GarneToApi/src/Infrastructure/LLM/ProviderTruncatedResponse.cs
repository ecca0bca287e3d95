namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// A complete provider response whose token budget ended before generation finished.
///
/// Saying so is vital twice over. A caller that cannot distinguish this from a transport
/// exception will infer provider failure, mark its lane exhausted, and silently resume
/// work with another provider using a different prompt — while the generation that filled
/// the window goes undiagnosed. Equally, users otherwise see only that an edit failed and
/// receive neither a byte of output nor a reason to reduce the requested change.
/// </summary>
public static class ProviderTruncatedResponse
{
    /// <summary>
    /// Stored under the key "FailureType", the same Data key that ProviderFailureClassification
    /// uses, so a truncation and a provider classification cannot both sit on one exception.
    /// </summary>
    public const string FailureType = "ProviderTruncatedResponse";

    public static InvalidOperationException Create(string message)
    {
        var exception = new InvalidOperationException(message);
        exception.Data[nameof(FailureType)] = FailureType;
        return exception;
    }

    /// <summary>
    /// Only the exception passed in is checked, not its inner exceptions. A null exception gives
    /// false.
    /// </summary>
    public static bool Is(Exception? exception) =>
        exception?.Data[nameof(FailureType)] as string == FailureType;
}
