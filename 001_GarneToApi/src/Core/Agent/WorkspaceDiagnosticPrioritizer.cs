/*
 * Filters, deduplicates and ranks workspace diagnostics, and lists the files they point at. Both
 * methods share one normalization: backslashes become slashes, leading slashes and whitespace are
 * trimmed, and paths are compared ignoring case. This keeps one file from splitting into several
 * keys.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

internal static class WorkspaceDiagnosticPrioritizer
{
    public static IReadOnlyList<WorkspaceDiagnostic> Prioritize(
        IReadOnlyList<WorkspaceDiagnostic> diagnostics,
        IReadOnlyList<string> prioritizedPaths,
        int maxItems = 120)
    {
        if (diagnostics.Count == 0)
        {
            return Array.Empty<WorkspaceDiagnostic>();
        }

        // Prioritized paths are normalized the same way as diagnostic files, so "\src\A.cs"
        // matches "src/a.cs". Blank entries are dropped.
        var prioritizedPathSet = prioritizedPaths
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Diagnostics without a file or message are dropped. Those with the same path, severity,
        // line, column, code and message, ignoring case, are kept once. The rest are sorted with
        // prioritized paths first, then error, warning, info, then by path, line and column, where
        // values below 1 sort as 1. At least one item is returned even when maxItems is zero or
        // negative.
        return diagnostics
            .Where(diagnostic => !string.IsNullOrWhiteSpace(diagnostic.File) && !string.IsNullOrWhiteSpace(diagnostic.Message))
            .DistinctBy(diagnostic => $"{NormalizePath(diagnostic.File)}|{NormalizeSeverity(diagnostic.Severity)}|{diagnostic.Line}|{diagnostic.Column}|{NormalizeCode(diagnostic.Code)}|{diagnostic.Message}", StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(diagnostic => prioritizedPathSet.Contains(NormalizePath(diagnostic.File)))
            .ThenByDescending(diagnostic => SeverityWeight(diagnostic.Severity))
            .ThenBy(diagnostic => NormalizePath(diagnostic.File), StringComparer.OrdinalIgnoreCase)
            .ThenBy(diagnostic => Math.Max(1, diagnostic.Line))
            .ThenBy(diagnostic => Math.Max(1, diagnostic.Column))
            .Take(Math.Max(1, maxItems))
            .ToArray();
    }

    /// <summary>
    /// Diagnostics are sorted by severity before path, so a file with an error comes before files
    /// that hold only warnings. Distinct keeps each file at its first, highest-ranked place.
    /// </summary>
    public static IReadOnlyList<string> ExtractDiagnosticFiles(
        IReadOnlyList<WorkspaceDiagnostic> diagnostics,
        int maxFiles = 24)
    {
        if (diagnostics.Count == 0)
        {
            return Array.Empty<string>();
        }

        return diagnostics
            .Where(diagnostic => !string.IsNullOrWhiteSpace(diagnostic.File))
            .OrderByDescending(diagnostic => SeverityWeight(diagnostic.Severity))
            .ThenBy(diagnostic => NormalizePath(diagnostic.File), StringComparer.OrdinalIgnoreCase)
            .ThenBy(diagnostic => Math.Max(1, diagnostic.Line))
            .Select(diagnostic => NormalizePath(diagnostic.File))
            .Where(file => !string.IsNullOrWhiteSpace(file))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, maxFiles))
            .ToArray();
    }

    private static int SeverityWeight(string? severity)
        => NormalizeSeverity(severity) switch
        {
            "error" => 3,
            "warning" => 2,
            _ => 1
        };

    /// <summary>
    /// Null or any value other than error or warning counts as info, which has weight 1.
    /// </summary>
    private static string NormalizeSeverity(string? severity)
        => severity?.Trim().ToLowerInvariant() switch
        {
            "error" => "error",
            "warning" => "warning",
            _ => "info"
        };

    private static string NormalizeCode(string? code)
        => string.IsNullOrWhiteSpace(code)
            ? string.Empty
            : code.Trim();

    private static string NormalizePath(string? path)
        => string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().Replace('\\', '/').TrimStart('/');
}
