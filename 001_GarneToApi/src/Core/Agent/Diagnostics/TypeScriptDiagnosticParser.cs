/*
 * Extracts TypeScript compiler diagnostics from console output line by line. Each trimmed line is
 * tried against the parenthesised tsc format and then the colon format, and lines matching neither
 * are dropped. Paths get forward slashes, and repeats with the same location, code and message,
 * compared case-insensitively, keep only the first.
 */
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Diagnostics;

public sealed class TypeScriptDiagnosticParser
{
    /// <summary>
    /// Matches 'src/a.ts(3,5): error TS2304: Cannot find name'. This format has no severity group,
    /// so its matches always become errors.
    /// </summary>
    private static readonly Regex TscRegex = new(
        @"^(?<file>.+?)\((?<line>\d+),(?<column>\d+)\):\s*error\s*(?<code>TS\d+)\s*:\s*(?<message>.+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches 'src/a.ts:3:5 - error TS2304: msg'. The file part cannot contain ':', so a drive
    /// path like 'C:\a.ts:3:5' fails, and without a code the message starts right after the
    /// severity.
    /// </summary>
    private static readonly Regex ColonRegex = new(
        @"^(?<file>[^:]+):(?<line>\d+):(?<column>\d+)\s*-\s*(?<severity>error|warning)\s*(?<code>TS\d+)?\s*:?(?<message>.+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public IReadOnlyList<DiagnosticMessage> Parse(string? output)
    {
        return EnumerateLines(output)
            .Select(ParseLine)
            .Where(diagnostic => diagnostic is not null)
            .Select(diagnostic => diagnostic!)
            .DistinctBy(diagnostic => $"{diagnostic.FilePath}|{diagnostic.Line}|{diagnostic.Column}|{diagnostic.Code}|{diagnostic.Message}", StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static DiagnosticMessage? ParseLine(string line)
    {
        var trimmed = line.Trim();
        Match match = TscRegex.Match(trimmed);
        if (!match.Success)
        {
            match = ColonRegex.Match(trimmed);
        }

        if (!match.Success)
        {
            return null;
        }

        var severity = match.Groups["severity"].Success ? match.Groups["severity"].Value : "error";
        // Code is empty when the colon format omits it; Line and Column are null only when the
        // digits overflow int.
        return new DiagnosticMessage
        {
            Severity = severity.Equals("warning", StringComparison.OrdinalIgnoreCase) ? "Warning" : "Error",
            FilePath = match.Groups["file"].Value.Trim().Replace('\\', '/'),
            Line = ParseInt(match.Groups["line"].Value),
            Column = ParseInt(match.Groups["column"].Value),
            Code = match.Groups["code"].Value.Trim(),
            Message = match.Groups["message"].Value.Trim()
        };
    }

    private static IEnumerable<string> EnumerateLines(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        return value
            .Replace("\r\n", "\n")
            .Split('\n', StringSplitOptions.None);
    }

    private static int? ParseInt(string value)
    {
        return int.TryParse(value, out var parsed) ? parsed : null;
    }
}
