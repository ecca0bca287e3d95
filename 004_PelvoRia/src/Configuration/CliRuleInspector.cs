using GarneTo.Contracts.Worker;

namespace PelvoRia.Configuration;

/// <summary>
/// One instruction source as the worker would weigh it: whether the settings enable it, whether it
/// applies to the target, its size after front matter and what it is scoped to.
/// </summary>
public sealed record CliRule(string Name, bool Enabled, bool Applies, int Size, string AppliesTo);

/// <summary>
/// Lists what the worker adds as user instructions: .garneto/instructions.md (always on), the rule
/// files under .garneto/rules and those the settings enable, external rule files and global rules.
/// A rule's front matter ("paths:" globs, "roles:") scopes it the way the worker reads it.
/// </summary>
public static class CliRuleInspector
{
    private const string InstructionsFile = ".garneto/instructions.md";
    private const string RulesFolder = ".garneto/rules";

    public static IReadOnlyList<CliRule> List(WorkerModelSettings settings, string workspaceRoot, string? target)
    {
        var enabled = new HashSet<string>((settings.Instructions?.EnabledRulePaths ?? []).Select(Normalize), StringComparer.OrdinalIgnoreCase);
        var rules = new List<CliRule>();
        if (Read(workspaceRoot, InstructionsFile) is { } instructions)
            rules.Add(new CliRule(InstructionsFile, true, true, instructions.Trim().Length, "all files"));

        var candidates = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var folder = Path.Combine(workspaceRoot, RulesFolder);
        if (Directory.Exists(folder))
            foreach (var file in Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories)
                .Where(file => Path.GetExtension(file) is ".md" or ".txt"))
                candidates.Add(Normalize(Path.GetRelativePath(workspaceRoot, file)));
        candidates.UnionWith(enabled.Where(path => !path.StartsWith("global:", StringComparison.OrdinalIgnoreCase)));
        foreach (var path in candidates)
            if (Read(workspaceRoot, path) is { } text)
                rules.Add(Describe(path, enabled.Contains(path), text, target));

        foreach (var path in (settings.Instructions?.EnabledExternalRuleFiles ?? []).Order(StringComparer.OrdinalIgnoreCase))
            if (Read(workspaceRoot, path) is { } text)
                rules.Add(Describe(Normalize(path), true, text, target));

        foreach (var rule in (settings.Instructions?.GlobalRules ?? []).OrderBy(rule => rule.Name, StringComparer.OrdinalIgnoreCase))
            rules.Add(new CliRule("global: " + rule.Name, true, true, rule.Content.Trim().Length, "all files"));
        return rules;
    }

    private static CliRule Describe(string path, bool enabled, string text, string? target)
    {
        var (content, paths, roles) = ParseRule(text);
        var scope = paths is null ? "all files" : "paths: " + string.Join(", ", paths);
        if (roles is not null) scope += "; roles: " + string.Join(", ", roles);
        // Like the worker, a rule scoped to paths applies only when a target matches one of them.
        var applies = paths is null || (target is not null && paths.Any(pattern => GlobMatch(pattern, Normalize(target))));
        return new CliRule(path, enabled, applies, content.Trim().Length, scope);
    }

    /// <summary>
    /// Reads a workspace-relative file; rooted paths and paths leaving the workspace are skipped.
    /// </summary>
    private static string? Read(string root, string relativePath)
    {
        if (Path.IsPathRooted(relativePath)) return null;
        var rootFull = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(rootFull, relativePath));
        return full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(full)
            ? File.ReadAllText(full)
            : null;
    }

    private static string Normalize(string path) => path.Replace('\\', '/');

    /// <summary>
    /// Front matter between "---" lines with "paths" and "roles" lists, as the worker reads it.
    /// </summary>
    internal static (string Content, string[]? Paths, string[]? Roles) ParseRule(string text)
    {
        var normalized = text.Replace("\r\n", "\n");
        if (!normalized.StartsWith("---\n", StringComparison.Ordinal)) return (text, null, null);
        var close = normalized.IndexOf("\n---\n", 4, StringComparison.Ordinal);
        if (close < 0) return (text, null, null);
        string[]? paths = null, roles = null;
        foreach (var line in normalized[4..close].Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var value = line[(colon + 1)..].Trim();
            if (value.StartsWith('[') && value.EndsWith(']')) value = value[1..^1];
            var values = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(item => item.Trim('"', '\'')).Where(item => item.Length > 0).ToArray();
            var key = line[..colon].Trim();
            if (key.Equals("paths", StringComparison.OrdinalIgnoreCase)) paths = values;
            if (key.Equals("roles", StringComparison.OrdinalIgnoreCase)) roles = values;
        }
        return (normalized[(close + 5)..], paths, roles);
    }

    /// <summary>
    /// "*" and "?" stay within one folder, "**" crosses folders; letters match case-insensitively.
    /// </summary>
    internal static bool GlobMatch(string pattern, string path)
    {
        pattern = Normalize(pattern);
        var memo = new Dictionary<(int, int), bool>();
        bool Match(int p, int s)
        {
            if (memo.TryGetValue((p, s), out var cached)) return cached;
            bool result;
            if (p == pattern.Length) result = s == path.Length;
            else if (pattern[p] == '*')
            {
                var doubleStar = p + 1 < pattern.Length && pattern[p + 1] == '*';
                result = Match(p + (doubleStar ? 2 : 1), s) || (s < path.Length && (doubleStar || path[s] != '/') && Match(p, s + 1));
            }
            else if (pattern[p] == '?') result = s < path.Length && path[s] != '/' && Match(p + 1, s + 1);
            else result = s < path.Length && char.ToUpperInvariant(pattern[p]) == char.ToUpperInvariant(path[s]) && Match(p + 1, s + 1);
            return memo[(p, s)] = result;
        }
        return Match(0, 0);
    }
}
