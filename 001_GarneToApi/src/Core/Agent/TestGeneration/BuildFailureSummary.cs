using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.TestGeneration;

public static partial class BuildFailureSummary
{
    /// <summary>
    /// At most 8 distinct error lines are kept; the fallback tail keeps the last 15 non-empty
    /// lines.
    /// </summary>
    private const int MaxErrorLines = 8;
    private const int TailLines = 15;

    /// <summary>
    /// Matches "file(1,2): error CS0103", a line starting "error", Rust-style "error[E0308]" and
    /// names like "TypeError:".
    /// </summary>
    [GeneratedRegex(@"(:\s*error\b|^error\b|\berror\[|\b[A-Z][A-Za-z]*Error\b:)", RegexOptions.IgnoreCase)]
    private static partial Regex ErrorLine();

    /// <summary>
    /// Drops MSBuild summary lines such as "3 Error(s)" and "Build FAILED." that carry no cause.
    /// </summary>
    [GeneratedRegex(@"^\s*\d+\s+Error\(s\)\s*$|^\s*Build FAILED\.?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex BuildEnvelope();

    /// <summary>
    /// Strips the trailing "[path/App.csproj]" so the same error reported for several projects
    /// collapses into one line.
    /// </summary>
    [GeneratedRegex(@"\s+\[[^\[\]]+\.(csproj|fsproj|vbproj|sln)\]\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex ProjectSuffix();

    /// <summary>
    /// Distills raw build/test output down to the actual MSBuild/TS/Cargo/etc error lines.
    /// Aborted builds tend to be flooded with restore noise, babel progress, deprecation
    /// warnings, and "failed with exit code 1" footers that drown out the real reason, so
    /// we keep only genuine error lines and strip the project suffix MSBuild appends.
    /// When no error lines are found, the last non-empty lines of the output are returned.
    /// </summary>
    public static string ErrorLines(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return string.Empty;
        }

        // Normalises CRLF first so lines split the same way on every platform.
        var lines = output.Replace("\r\n", "\n").Split('\n');
        var distinct = lines
            .Select(line => ProjectSuffix().Replace(line.TrimEnd(), string.Empty))
            .Where(line => line.Trim().Length > 0
                && ErrorLine().IsMatch(line)
                && !line.Contains(": warning ", StringComparison.OrdinalIgnoreCase)
                && !BuildEnvelope().IsMatch(line))
            .Distinct(StringComparer.Ordinal)
            .Take(MaxErrorLines)
            .ToArray();

        if (distinct.Length > 0)
        {
            return string.Join('\n', distinct);
        }

        var nonEmpty = lines.Where(line => line.Trim().Length > 0).ToArray();
        // With 40 non-empty lines this skips 25 and returns the last 15; with fewer than 15 it
        // returns them all.
        return string.Join('\n', nonEmpty.Skip(Math.Max(0, nonEmpty.Length - TailLines)));
    }
}
