using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Patching.Nlp;

/// <summary>
/// Reads an explicit rename from the user's words: "rename Foo to Bar", "rename `Foo` as `Bar`".
/// Both names must be plain identifiers; anything looser is not a rename request.
/// </summary>
public static class SymbolRenameIntent
{
    public sealed record Rename(string From, string To);

    private static readonly Regex Pattern = new(
        @"\brename\s+(?:the\s+)?(?:(?:class|method|function|variable|property|field|symbol|component|type|interface)\s+)?[`'""]?(?<from>[A-Za-z_$][\w$]*)[`'""]?\s+(?:to|as|into)\s+[`'""]?(?<to>[A-Za-z_$][\w$]*)[`'""]?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static Rename? Resolve(string? objective)
    {
        if (string.IsNullOrWhiteSpace(objective))
        {
            return null;
        }

        var match = Pattern.Match(objective);
        if (!match.Success)
        {
            return null;
        }

        var from = match.Groups["from"].Value;
        var to = match.Groups["to"].Value;
        return string.Equals(from, to, StringComparison.Ordinal) ? null : new Rename(from, to);
    }
}
