/*
 * Names one provider choice for an execution, with an optional per-request key.
 */
namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Transport-agnostic selection of a configured model provider, optionally carrying a
/// per-request credential.
/// </summary>
public sealed record LlmProviderSelection(
    string? ProviderId,
    LlmExecutionProfile Profile,
    string? PreferredModel = null,
    bool UseLocal = false,
    string? ApiKey = null)
{
    /// <summary>
    /// Replaces the record's built-in member listing used by ToString, so a non-null key prints as
    /// "***" and a null key as empty, and ToString never shows the raw value.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("ProviderId = ").Append(ProviderId)
            .Append(", Profile = ").Append(Profile)
            .Append(", PreferredModel = ").Append(PreferredModel)
            .Append(", UseLocal = ").Append(UseLocal)
            .Append(", ApiKey = ").Append(ApiKey is null ? string.Empty : "***");
        return true;
    }
}
