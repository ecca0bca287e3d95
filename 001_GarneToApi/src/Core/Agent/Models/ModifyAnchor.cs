/*
 * Describes a JSON anchor for a modification and checks it before use: EnsureValid runs the three
 * checks and throws with one shared message if any of them fails.
 */
namespace GarneTo.Api.Core.Agent.Models;

using System.Linq;
using System.Text.Json.Serialization;

public sealed record ModifyAnchor(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("identifier")]
    string Identifier)
{
    public const string InvalidAnchorMessage = "Invalid anchor: type and identifier are required";
    public const int MaxIdentifierLength = 120;

    public bool HasRequiredFields()
    {
        return !string.IsNullOrWhiteSpace(Type) && !string.IsNullOrWhiteSpace(Identifier);
    }

    public bool IsSupportedType()
    {
        // Type is trimmed and compared in lower case, so " Method " passes; a null type counts as
        // unsupported.
        return (Type ?? string.Empty).Trim().ToLowerInvariant() is "method" or "class" or "line";
    }

    public bool HasStableIdentifier()
    {
        if (string.IsNullOrWhiteSpace(Identifier))
        {
            return false;
        }

        var identifier = Identifier.Trim();
        if (identifier.Length > MaxIdentifierLength ||
            identifier.Contains('\r') ||
            identifier.Contains('\n'))
        {
            return false;
        }

        var normalizedType = (Type ?? string.Empty).Trim().ToLowerInvariant();
        // Method and class identifiers must also contain no brackets, parentheses or whitespace,
        // so "Foo(int x)" fails, while line anchors skip this rule.
        return normalizedType is not ("method" or "class") || identifier.IndexOfAny(['[', ']', '(', ')']) < 0 && !identifier.Any(char.IsWhiteSpace);
    }

    public void EnsureValid()
    {
        if (!HasRequiredFields() || !IsSupportedType() || !HasStableIdentifier())
        {
            throw new InvalidOperationException(InvalidAnchorMessage);
        }
    }
}
