/*
 * Sorts free-text parse-failure reasons into a category label using case-insensitive substring
 * probes. The probe groups are tried in fixed order and the first match wins; blank or
 * unrecognised reasons yield null.
 */
namespace GarneTo.Api.Core.Agent;

public static class AgentTelemetryClassifier
{
    public static string? ClassifyParseFailure(string? failureReason)
    {
        if (string.IsNullOrWhiteSpace(failureReason))
        {
            return null;
        }

        // Tried first, so a reason such as "not valid JSON: incomplete" counts as truncated_json,
        // not malformed_json. The broad "length" probe matches any reason mentioning length.
        if (ContainsAny(
                failureReason,
                "middle of a JSON string",
                "before a complete JSON document",
                "unbalanced JSON delimiters",
                "timeout",
                "timed out",
                "incomplete",
                "unterminated",
                "max_tokens",
                "length"))
        {
            return "truncated_json";
        }

        if (ContainsAny(
                failureReason,
                "valid JSON",
                "not valid JSON",
                "could not be parsed",
                "jsonexception",
                "invalid character"))
        {
            return "malformed_json";
        }

        if (ContainsAny(
                failureReason,
                "invalid response type for execution phase",
                "must not include plan steps",
                "must not be wrapped"))
        {
            return "template_mismatch";
        }

        return null;
    }

    /// <summary>
    /// OrdinalIgnoreCase lets the lower-case probe "jsonexception" match "JsonException" in a
    /// reason.
    /// </summary>
    private static bool ContainsAny(string value, params string[] probes)
        => probes.Any(probe => value.Contains(probe, StringComparison.OrdinalIgnoreCase));
}
