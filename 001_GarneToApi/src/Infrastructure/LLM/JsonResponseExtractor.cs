namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Extracts the complete JSON object from a finished model response. The model's final answer
/// is the outermost JSON object, so the first valid close after the opening brace marks its
/// end. Reaching the end of the response while that object is still open is an incomplete
/// answer, however well-formed the prefix looks.
///
/// Braces that occur inside a quoted string are inert: a renderer or shell template carried out
/// of a failure excerpt must not be able to close the object early, and a brace inside a quoted
/// field must not open one of its own. One exception is repaired in place rather than rejected:
/// a raw control character inside a string — a newline or tab embedded in a text answer —
/// which models emit despite RFC 8259, and which would otherwise fail closed on output that is
/// otherwise valid.
/// </summary>
internal static class JsonResponseExtractor
{
    public static bool TryExtractCompleteJsonObject(string? content, out string extractedJson, out string error)
    {
        extractedJson = string.Empty;
        error = string.Empty;

        // Text before the first brace, such as prose or a code fence, is skipped.
        var candidate = content?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(candidate))
        {
            error = "Response body was empty.";
            return false;
        }

        var startIndex = candidate.IndexOf('{', StringComparison.Ordinal);
        if (startIndex < 0)
        {
            error = "Opening object brace was not found.";
            return false;
        }

        var depth = 0;
        var inString = false;
        var escaped = false;
        System.Text.StringBuilder? sanitized = null;
        // copyFrom marks the first character not yet copied into sanitized, so repaired output is
        // built in chunks.
        var copyFrom = startIndex;

        for (var i = startIndex; i < candidate.Length; i++)
        {
            var c = candidate[i];

            if (inString)
            {
                // The character after a backslash is taken literally, so \" does not end the
                // string.
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (c == '\\')
                {
                    escaped = true;
                    continue;
                }

                if (c == '"')
                {
                    inString = false;
                    continue;
                }

                // RFC 8259 forbids a raw control character inside a string, but model output
                // routinely carries one across an embedded
                // newline. Escape it on the way out instead of failing an answer that is
                // otherwise valid. The repair is deliberately narrow: only unescaped control
                // characters inside a string are touched, so escape sequences and every
                // structural position keep their meaning.
                if (c < 0x20)
                {
                    (sanitized ??= new System.Text.StringBuilder(candidate.Length + 64))
                        .Append(candidate, copyFrom, i - copyFrom)
                        .Append(Escape(c));
                    // Everything up to and including the escaped control character is now copied;
                    // copying resumes after it.
                    copyFrom = i + 1;
                }

                continue;
            }

            if (c == '"')
            {
                inString = true;
                continue;
            }

            if (c == '{')
            {
                depth++;
            }
            else if (c == '}')
            {
                depth--;
                // Closing more than was opened cannot happen from startIndex, since it begins at
                // depth zero with a brace, but the check keeps the counter honest.
                if (depth < 0)
                {
                    error = "Response contains an unmatched closing object brace.";
                    return false;
                }

                // The first return to depth zero ends the answer; any trailing text, including a
                // second object, is ignored.
                if (depth == 0)
                {
                    // Without repairs the slice is returned as is; otherwise the remaining tail
                    // through the closing brace is appended. Example: {"a":"x<newline>y"} becomes
                    // {"a":"x\ny"}.
                    extractedJson = sanitized is null
                        ? candidate.Substring(startIndex, i - startIndex + 1)
                        : sanitized.Append(candidate, copyFrom, i - copyFrom + 1).ToString();
                    return true;
                }
            }
        }

        // An open string at the end is reported separately because it usually means a truncated
        // reply.
        error = inString
            ? "Response ended in the middle of a JSON string."
            : "Response ended before the JSON object was complete.";
        return false;
    }

    private static string Escape(char control) => control switch
    {
        '\n' => "\\n",
        '\r' => "\\r",
        '\t' => "\\t",
        '\b' => "\\b",
        '\f' => "\\f",
        _ => $"\\u{(int)control:x4}",
    };
}
