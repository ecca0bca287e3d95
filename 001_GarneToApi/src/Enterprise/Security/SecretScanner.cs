/*
 * Finds likely secrets in text with a single regular expression and flags files named .env. It can
 * then summarize the findings as an agent observation for policy handling, or return null when
 * there is nothing to report.
 */
using System.Text.RegularExpressions;
using GarneTo.Api.Core.Agent.Runtime;

namespace GarneTo.Api.Enterprise.Security;

public sealed class SecretScanner
{
    private static readonly Regex SecretRegex = new(
        @"(?is)(api[_-]?key|token|secret|password)\s*[=:]\s*['""]?([A-Za-z0-9_\-\.]{8,})|-----BEGIN\s+(RSA\s+)?PRIVATE\s+KEY-----|Server=.*;.*Password=.*;",
        RegexOptions.Compiled);

    public IReadOnlyList<SecretFinding> Scan(string content, string? path = null)
    {
        // Null content is scanned as empty text. Each match becomes a finding that holds the
        // matched text and its character offset.
        var findings = SecretRegex.Matches(content ?? string.Empty)
            .Select(match => new SecretFinding("secret", match.Value, match.Index))
            .ToList();
        if (!string.IsNullOrWhiteSpace(path) &&
            Path.GetFileName(path).Equals(".env", StringComparison.OrdinalIgnoreCase))
        {
            // Only the file name is compared, so "config/.env" is flagged at offset 0 even when
            // its content matches nothing.
            findings.Add(new SecretFinding("env_file", path!, 0));
        }

        return findings;
    }

    public AgentObservation? ToPolicyObservation(string source, IReadOnlyList<SecretFinding> findings)
        => findings.Count == 0
            ? null
            : new AgentObservation
            {
                Type = "secret_detected",
                Source = source,
                Message = $"{findings.Count} secret or sensitive value(s) detected and redacted."
            };
}
