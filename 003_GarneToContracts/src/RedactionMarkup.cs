/*
 * Scrubs secrets from text lines: Redact trims each line, drops null and blank entries, and sends
 * each line through RedactLine unless it sits inside a certificate-request PEM block, which is
 * copied unchanged. RedactLine runs five generated regexes in a fixed order, each on the previous
 * one's output. The unquoted-assignment pattern refuses values that start with a quote, so it
 * never rematches a value the quoted pattern already replaced.
 */
using System.Text.RegularExpressions;

namespace GarneTo.Contracts;

public static partial class RedactionMarkup
{
    public static IReadOnlyList<string> Redact(IReadOnlyList<string>? lines)
    {
        // A null or empty list yields an empty array rather than null.
        if (lines is not { Count: > 0 })
        {
            return Array.Empty<string>();
        }

        // OfType<string> drops null entries before Trim can be called on them.
        var normalized = lines.OfType<string>()
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToArray();
        if (normalized.Length == 0)
        {
            return Array.Empty<string>();
        }

        var redacted = new List<string>(normalized.Length);
        var inPemBlock = false;
        foreach (var line in normalized)
        {
            // The BEGIN line opens the block and is kept as-is; it may appear anywhere in the
            // line, in any case.
            if (line.Contains("BEGIN CERTIFICATE REQUEST", StringComparison.OrdinalIgnoreCase))
            {
                inPemBlock = true;
                redacted.Add(line);
                continue;
            }

            if (inPemBlock)
            {
                redacted.Add(line);
                if (line.Contains("END CERTIFICATE REQUEST", StringComparison.OrdinalIgnoreCase))
                {
                    inPemBlock = false;
                }

                continue;
            }

            redacted.Add(RedactLine(line));
        }

        return redacted;
    }

    internal static string RedactLine(string line)
    {
        var result = line;
        // Example: password: "a b" becomes password: "[REDACTED]", keeping the key, delimiter and
        // quote characters.
        result = SensitiveQuotedValueRegex().Replace(result, static match => match.Groups["key"].Value + match.Groups["delimiter"].Value + match.Groups["quote"].Value + "[REDACTED]" + match.Groups["quote"].Value);
        // Example: token=abc,next becomes token=[REDACTED],next because the value stops at
        // whitespace, a comma or a semicolon.
        result = SensitiveAssignmentRegex().Replace(result, static match => match.Groups["key"].Value + match.Groups["delimiter"].Value + "[REDACTED]");
        // Needs at least eight token characters, so Bearer abc stays unchanged.
        result = BearerTokenRegex().Replace(result, static match => match.Groups["scheme"].Value + " [REDACTED]");
        result = JwtRegex().Replace(result, "[REDACTED_JWT]");
        // Only the BEGIN marker line is replaced; the key body lines are not matched here.
        result = PrivateKeyMarkerRegex().Replace(result, "[REDACTED_PRIVATE_KEY]");
        return result;
    }

    /// <summary>
    /// The word boundary before the key means mypassword=x is not matched.
    /// </summary>
    [GeneratedRegex("\\b(?<key>password|passwd|pwd|token|secret|api[_-]?key|access[_-]?key|private[_-]?key|client[_-]?secret)\\b(?<delimiter>\\s*[:=]\\s*)(?<quote>[\"'])(?<value>(?:(?!\\k<quote>).)+)\\k<quote>", RegexOptions.Compiled | RegexOptions.IgnoreCase)]
    private static partial Regex SensitiveQuotedValueRegex();

    [GeneratedRegex("\\b(?<key>password|passwd|pwd|token|secret|api[_-]?key|access[_-]?key|private[_-]?key|client[_-]?secret)\\b(?<delimiter>\\s*[:=]\\s*)(?![\"'])(?<value>[^\\s,;]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase)]
    private static partial Regex SensitiveAssignmentRegex();

    [GeneratedRegex("\\b(?<scheme>bearer|authorization\\s*:\\s*Bearer)\\b\\s+[A-Za-z0-9._\\-+/=]{8,}", RegexOptions.Compiled | RegexOptions.IgnoreCase)]
    private static partial Regex BearerTokenRegex();

    [GeneratedRegex("\\beyJ[A-Za-z0-9_-]{5,}\\.[A-Za-z0-9_-]{3,}\\.[A-Za-z0-9_-]{3,}\\b", RegexOptions.Compiled | RegexOptions.CultureInvariant)]
    private static partial Regex JwtRegex();

    [GeneratedRegex("-----BEGIN (?:RSA|EC|OPENSSH|PRIVATE)(?: PRIVATE)? KEY-----", RegexOptions.Compiled | RegexOptions.IgnoreCase)]
    private static partial Regex PrivateKeyMarkerRegex();
}
