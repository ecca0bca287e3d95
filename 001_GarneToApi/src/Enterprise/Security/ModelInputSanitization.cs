/*
 * Prepares text for a model. The secret scanner reports findings on the raw input. Fixed patterns
 * then mask key-value secrets, PEM private keys and connection strings, and the PII redactor masks
 * emails and phone numbers last.
 */
using System.Text.RegularExpressions;

namespace GarneTo.Api.Enterprise.Security;

public sealed record ModelInputSanitizationResult(
    string SanitizedContent,
    IReadOnlyList<SecretFinding> SecretFindings,
    bool RequiresLocalModelOnly);

public sealed record SecretFinding(
    string Type,
    string Evidence,
    int StartIndex);

public sealed class ModelInputSanitizer
{
    private readonly SecretScanner _secretScanner;
    private readonly PiiRedactor _piiRedactor;

    public ModelInputSanitizer(SecretScanner secretScanner, PiiRedactor piiRedactor)
    {
        _secretScanner = secretScanner;
        _piiRedactor = piiRedactor;
    }

    /// <summary>
    /// RequiresLocalModelOnly is true only when allowLocalModelOnly is set and the scanner, run on
    /// the unmasked content, found something. A secret caught only by the patterns below is masked
    /// but does not set it.
    /// </summary>
    public ModelInputSanitizationResult Sanitize(string content, string? path = null, bool redactPii = true, bool allowLocalModelOnly = true)
    {
        var findings = _secretScanner.Scan(content, path);

        // A value of 8 or more characters is removed but the key is kept, so "token: abc12345"
        // becomes "token=[REDACTED]".
        var sanitized = Regex.Replace(content ?? string.Empty, @"(?is)(api[_-]?key|token|secret|password)\s*[=:]\s*['""]?([A-Za-z0-9_\-\.]{8,})", "$1=[REDACTED]");
        sanitized = Regex.Replace(sanitized, @"(?is)-----BEGIN\s+(RSA\s+)?PRIVATE\s+KEY-----.*?-----END\s+(RSA\s+)?PRIVATE\s+KEY-----", "[REDACTED_PRIVATE_KEY]");
        // Matches only when Password= follows Server= on the same line.
        sanitized = Regex.Replace(sanitized, @"(?is)Server=[^;]*;[^\r\n]*?Password=[^;]*;", "[REDACTED_CONNECTION_STRING]");
        sanitized = _piiRedactor.Redact(sanitized, redactPii);

        return new ModelInputSanitizationResult(
            SanitizedContent: sanitized,
            SecretFindings: findings,
            RequiresLocalModelOnly: allowLocalModelOnly && findings.Count > 0);
    }
}

public sealed class PiiRedactor
{
    private static readonly Regex EmailRegex = new(@"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex PhoneRegex = new(@"\+?\d[\d\s().-]{7,}\d", RegexOptions.Compiled);

    public string Redact(string content, bool redactPii)
    {
        if (!redactPii)
        {
            return content;
        }

        var value = EmailRegex.Replace(content ?? string.Empty, "[REDACTED_EMAIL]");
        return PhoneRegex.Replace(value, "[REDACTED_PHONE]");
    }
}
