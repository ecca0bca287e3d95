using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

internal static class ScopedSectionPathRules
{
    // Role labels a model may print between the path and the quoted excerpt.
    // Such a string is not a real file path and must not be resolved against the workspace root.
    private static readonly string[] SuspiciousPathTokens =
    [
        "system:",
        "user:",
        "assistant:",
        "developer:",
        "instructions:"
    ];

    /// <summary>
    /// Keeps the first section seen for each path, comparing paths case-insensitively after slashes
    /// are normalized.
    /// </summary>
    public static IReadOnlyList<CodeContextSection> GetRequiredSections(IEnumerable<CodeContextSection> sections)
    {
        return sections
            .Where(IsRequiredSection)
            .GroupBy(section => NormalizePath(section.Path)!, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    public static IReadOnlyList<string> GetRequiredPaths(IEnumerable<CodeContextSection> sections)
    {
        return sections
            .Where(IsRequiredSection)
            .Select(section => NormalizePath(section.Path)!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool IsRequiredSection(CodeContextSection? section)
    {
        if (section is null)
        {
            return false;
        }

        // Repository map sections are dropped because they summarize the workspace and do not
        // stand for one file.
        if (string.Equals(section.Purpose, "repository_map", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var normalized = NormalizePath(section.Path);
        // Paths starting with "(" are placeholders and not files, so they are never required.
        if (string.IsNullOrWhiteSpace(normalized) || IsSyntheticPath(normalized))
        {
            return false;
        }

        // Newlines/tabs or a "label: value" pair inside the path mean the model glued extra
        // tokens onto the path column. Don't try to resolve those.
        if (normalized.IndexOfAny(['\r', '\n', '\t']) >= 0
            || normalized.Contains(": ", StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var token in SuspiciousPathTokens)
        {
            if (normalized.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The check runs on the trimmed, slash-normalized form, which means leading whitespace before
    /// "(" still counts as synthetic.
    /// </summary>
    public static bool IsSyntheticPath(string? path)
    {
        var normalized = NormalizePath(path);

        return !string.IsNullOrWhiteSpace(normalized)
               && normalized.StartsWith('(');
    }

    public static string? NormalizePath(string? path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? null
            : path.Replace('\\', '/').Trim();
    }
}
