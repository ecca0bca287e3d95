/*
 * Collects each check's diagnostic text into a set of distinct, trimmed, non-empty lines, compared
 * by exact ordinal matching.
 */
namespace GarneTo.Api.Core.Agent.Recovery;

internal static class ScaffoldDiagnostics
{
    public static HashSet<string> Lines(IReadOnlyList<ScaffoldCheckResult> checks)
    {
        var lines = new HashSet<string>(StringComparer.Ordinal);
        foreach (var check in checks)
        {
            // Falls back to the joined error list when diagnostic output is blank; an empty error
            // list adds no lines.
            var diagnostic = string.IsNullOrWhiteSpace(check.DiagnosticOutput) ? string.Join('\n', check.Errors) : check.DiagnosticOutput;
            foreach (var line in diagnostic.Replace("\r\n", "\n").Split('\n'))
            {
                var normalized = line.Trim();
                if (normalized.Length > 0)
                    lines.Add(normalized);
            }
        }
        return lines;
    }
}
