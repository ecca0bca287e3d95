using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Patching.Planning;

/// <summary>
/// Reads a request to delete one named symbol ("remove the Banner component", "delete `formatDate`")
/// and checks, at declaration level, whether a change removed it, kept it, or brought it back.
/// A name counts only when it is quoted, follows a kind word (class, function, ...) or looks like
/// code (an upper-case letter, underscore or digit), so "remove unused imports" names nothing.
/// </summary>
public static class SymbolRemovalIntent
{
    private const string Kinds = "class|method|function|component|property|field|variable|constant|const|interface|type|enum|hook|record|struct|module|endpoint";

    private static readonly Regex Request = new(
        @"\b(?:remove|delete|drop|get\s+rid\s+of)\s+(?:the\s+)?(?:unused\s+)?(?:(?<kind>" + Kinds + @")\s+)?(?<q>[`'""])?(?<name>[A-Za-z_$][\w$]*)\k<q>?(?:\s*\(\))?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly HashSet<string> Words = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "a", "an", "all", "any", "this", "that", "it", "them", "unused", "dead", "code", "file", "line", "lines", "import", "imports"
    };

    public static string? Resolve(string? objective)
    {
        if (string.IsNullOrWhiteSpace(objective))
        {
            return null;
        }

        var names = Request.Matches(objective)
            .Where(match => !Words.Contains(match.Groups["name"].Value))
            .Where(match => match.Groups["q"].Success
                || match.Groups["kind"].Success
                || Regex.IsMatch(match.Groups["name"].Value, @"[A-Z_0-9]"))
            .Select(match => match.Groups["name"].Value)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return names.Length == 1 ? names[0] : null;
    }

    /// <summary>Declared before the change and no longer declared after it.</summary>
    public static bool WasRemoved(string? symbol, string? before, string? after)
        => Declares(before, symbol) && !Declares(after, symbol);

    /// <summary>Declared before the change and still declared after it.</summary>
    public static bool SurvivedRemoval(string? symbol, string? before, string? after)
        => Declares(before, symbol) && Declares(after, symbol);

    /// <summary>Not declared before the edit but declared after it.</summary>
    public static bool Reintroduces(string? symbol, string? before, string? after)
        => !Declares(before, symbol) && Declares(after, symbol);

    private static bool Declares(string? text, string? symbol)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(symbol))
        {
            return false;
        }

        var name = Regex.Escape(symbol.Trim());
        return Regex.IsMatch(
            text,
            @"\b(?:class|interface|struct|record|enum|function|def|type|trait|fn|func|const|let|var)\s+" + name + @"(?![\w$])"
            + @"|\b(?:public|private|protected|internal|static|async|export|override|virtual|abstract|sealed|readonly)\s+(?:[\w<>\[\],.?]+\s+)*" + name + @"\s*(?:<[^<>()]*>)?\s*[({=;]"
            + @"|^\s*(?:[\w<>\[\],.?]+\s+)" + name + @"\s*\([^)]*\)\s*(?:\{|=>)",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);
    }
}
