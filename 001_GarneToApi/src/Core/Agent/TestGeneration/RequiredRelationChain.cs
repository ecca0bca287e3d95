using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>A navigation the code has to supply for the thing under test to work.</summary>
public sealed record RequiredRelation(string Dependent, string Key, string Principal, string Because);

/// <summary>Reads the source and follows the required navigations out from the things under test.</summary>
public static class RequiredRelationChain
{
    private const int MaxLines = 24;
    private const int MaxDepth = 3;

    /// <summary>The text of the given files that exist and can be read, joined line by line.</summary>
    public static string ReadCode(string workspaceRoot, IEnumerable<string> codePaths)
    {
        var source = new System.Text.StringBuilder();
        foreach (var relative in codePaths.Where(static path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var path = Path.IsPathRooted(relative) ? relative : Path.Combine(workspaceRoot, relative.Replace('/', Path.DirectorySeparatorChar));
            try { if (File.Exists(path)) source.AppendLine(File.ReadAllText(path)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        return source.ToString();
    }

    /// <summary>Every source file with <paramref name="extension"/>, dependency and build folders left out.</summary>
    public static IEnumerable<string> SourceFiles(string workspaceRoot, string extension) =>
        Directory.EnumerateFiles(workspaceRoot, "*" + extension, SearchOption.AllDirectories)
            .Where(static path => !CompilerNamedDeclarations.IsDependencyOrBuildOutput(path));

    /// <summary>
    /// Whole-word, case-sensitive match, so a model named inside a longer identifier is not
    /// counted; empty code matches nothing.
    /// </summary>
    public static List<string> NamedIn(string code, IEnumerable<string> models) => code.Length != 0
        ? models.OrderBy(static name => name, StringComparer.Ordinal).Where(model => Regex.IsMatch(code, @"\b" + Regex.Escape(model) + @"\b", RegexOptions.CultureInvariant)).ToList()
        : new List<string>();

    public static string? Render(string header, string explanation, IReadOnlyDictionary<string, List<RequiredRelation>> required, IEnumerable<string> start)
    {
        var lines = new List<string>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var frontier = start.ToList();
        // Breadth-first walk: each pass covers one step out, so at most three steps are followed
        // and the note stops growing at 24 lines.
        for (var depth = 0; depth < MaxDepth && frontier.Count > 0 && lines.Count < MaxLines; depth++)
        {
            var next = new List<string>();
            // visited.Add returns false for a repeat, so an entity reached twice or listed twice
            // in start is expanded only once, which keeps cycles from looping.
            foreach (var entity in frontier.Where(visited.Add))
            {
                foreach (var relation in required.GetValueOrDefault(entity) ?? [])
                {
                    // The cap can cut an entity's relations partway, so the last entity expanded
                    // may be listed incompletely.
                    if (lines.Count >= MaxLines) break;
                    lines.Add($"{relation.Dependent}.{relation.Key} -> {relation.Principal} ({relation.Because})");
                    // A principal may still be queued twice in one pass; the visited filter on the
                    // next pass drops the duplicate.
                    if (!visited.Contains(relation.Principal)) next.Add(relation.Principal);
                }
            }

            frontier = next;
        }

        // Null rather than a header with no lines, so callers can leave the section out.
        if (lines.Count == 0) return null;
        var chain = new System.Text.StringBuilder();
        chain.AppendLine($"--- required relationships ({header}, computed from the code) ---");
        chain.AppendLine(explanation);
        foreach (var line in lines) chain.AppendLine(line);
        return chain.ToString();
    }

    /// <summary>The arguments of the call opening at <paramref name="open"/>, to its matching close paren.</summary>
    public static string Arguments(string text, int open)
    {
        var depth = 0;
        for (var i = open; i < text.Length; i++)
        {
            // Counting depth skips over nested calls inside the arguments.
            if (text[i] == '(') depth++;
            else if (text[i] == ')' && --depth == 0) return text[(open + 1)..i];
        }

        // With no matching close paren, everything after the open paren is returned, so an
        // unbalanced call still yields its partial arguments.
        return text[(open + 1)..];
    }
}
