using System.Diagnostics.CodeAnalysis;

namespace GarneTo.Contracts.Security;

/// <summary>
/// Masks secrets (keys, tokens, passwords, JWTs, private-key markers) in text bound for a report or
/// proof, by the same rules as RedactionMarkup, then cuts it to maxChars.
/// </summary>
public static class SecretRedactor
{
    [return: NotNullIfNotNull(nameof(text))]
    public static string? Redact(string? text, int maxChars)
    {
        if (text is null)
        {
            return null;
        }

        var redacted = RedactionMarkup.RedactLine(text);
        return redacted.Length <= maxChars ? redacted : redacted[..Math.Max(0, maxChars)];
    }
}
