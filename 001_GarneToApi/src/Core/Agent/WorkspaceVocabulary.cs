using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// A file's own vocabulary: the names it uses most often, so a search that found nothing can be
/// retried with the words the code itself uses for the thing.
/// </summary>
public static class WorkspaceVocabulary
{
    private static readonly Regex Identifier = new(@"\b[A-Za-z_][A-Za-z0-9_]{2,}\b", RegexOptions.CultureInvariant);

    /// <summary>Words every language uses, which say nothing about what a file is about.</summary>
    private static readonly HashSet<string> Keywords = new(StringComparer.Ordinal)
    {
        "using", "namespace", "public", "private", "protected", "internal", "static", "readonly", "const", "class",
        "interface", "struct", "record", "enum", "void", "return", "new", "var", "let", "function", "import", "export",
        "from", "default", "async", "await", "this", "self", "null", "true", "false", "None", "True", "False", "string",
        "int", "bool", "for", "foreach", "while", "else", "switch", "case", "break", "continue", "try", "catch",
        "finally", "throw", "def", "and", "not", "the", "get", "set", "init", "override", "virtual", "sealed",
        "partial", "typeof", "nameof", "out", "ref", "params", "object", "Task", "List", "string", "Array",
    };

    /// <summary>
    /// One line naming up to <paramref name="budget"/> of the file's most used names, most used
    /// first; empty when the file has none.
    /// </summary>
    public static string Summarise(string relativePath, string content, int budget)
    {
        if (string.IsNullOrWhiteSpace(content) || budget <= 0)
            return string.Empty;

        var words = Identifier.Matches(content)
            .Select(match => match.Value)
            .Where(word => !Keywords.Contains(word))
            .GroupBy(word => word, StringComparer.Ordinal)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.Ordinal)
            .Take(budget)
            .Select(group => group.Key)
            .ToArray();
        return words.Length == 0
            ? string.Empty
            : $"'{relativePath}' itself names things with: {string.Join(", ", words)}.";
    }
}
