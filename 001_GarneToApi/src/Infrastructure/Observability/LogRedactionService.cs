using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using GarneTo.Api.Core.Observability;

namespace GarneTo.Api.Infrastructure.Observability;

/// <summary>
/// Masks credentials (key/token/secret/password assignments, bearer tokens, private keys,
/// connection-string passwords) before text reaches a log, and hashes values for correlation.
/// </summary>
public sealed class LogRedactionService : ILogRedactionService
{
    public const string Marker = "[REDACTED]";
    private const int DefaultMaximumLength = 16_384;

    private static readonly Regex Assignment = new(
        @"(?i)((?:api[_-]?key|access[_-]?token|refresh[_-]?token|token|secret|password|pwd)[""']?\s*[=:]\s*[""']?)[^\s""',;&]{4,}",
        RegexOptions.Compiled);
    private static readonly Regex Bearer = new(@"(?i)(bearer\s+)[A-Za-z0-9\-._~+/]+=*", RegexOptions.Compiled);
    private static readonly Regex PrivateKey = new(
        @"(?s)-----BEGIN [A-Z ]*PRIVATE KEY-----.*?(-----END [A-Z ]*PRIVATE KEY-----|$)",
        RegexOptions.Compiled);
    private static readonly Regex SensitiveKey = new(
        @"(?i)(key|token|secret|password|authorization|cookie|credential)",
        RegexOptions.Compiled);

    public string Redact(string value, int? maximumLength = null)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value ?? string.Empty;
        }

        var redacted = PrivateKey.Replace(value, Marker);
        redacted = Bearer.Replace(redacted, "$1" + Marker);
        redacted = Assignment.Replace(redacted, "$1" + Marker);
        var limit = Math.Max(0, maximumLength ?? DefaultMaximumLength);
        return redacted.Length <= limit ? redacted : redacted[..limit] + "...(truncated)";
    }

    /// <summary>Values under a sensitive-sounding key are masked whole; the rest are redacted.</summary>
    public IReadOnlyDictionary<string, string> RedactMetadata(IReadOnlyDictionary<string, string> metadata)
        => (metadata ?? new Dictionary<string, string>()).ToDictionary(
            pair => pair.Key,
            pair => SensitiveKey.IsMatch(pair.Key) ? Marker : Redact(pair.Value ?? string.Empty, 2048),
            StringComparer.OrdinalIgnoreCase);

    public string Hash(string value)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));

    /// <summary>A short, stable correlation id for a secret that never reveals it.</summary>
    public string Fingerprint(string secret) => Hash(secret)[..12];
}
