/*
 * Turns build-tool console output into DiagnosticMessage records. DotNetDiagnosticParser splits
 * the text into lines, matches each against one pattern for the compiler's "file(line,col):
 * severity code: message" form, and drops duplicates. NpmDiagnosticParser joins both output
 * streams and hands them to the TypeScript parser first. Only when that yields nothing does it
 * fall back to a single generic npm error.
 */
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Diagnostics;

public sealed class DiagnosticMessage
{
    public string Severity { get; init; } = string.Empty;
    public string FilePath { get; init; } = string.Empty;
    public int? Line { get; init; }
    public int? Column { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string? TestName { get; init; }
}

public sealed class DotNetDiagnosticParser
{
    private static readonly Regex DiagnosticRegex = new(
        @"^(?<file>.+?)\((?<line>\d+),(?<column>\d+)\):\s*(?<severity>error|warning)\s*(?<code>[A-Za-z]+\d+)\s*:\s*(?<message>.+?)(?:\s*\[.+\])?$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public IReadOnlyList<DiagnosticMessage> Parse(string output)
    {
        var diagnostics = EnumerateLines(output)
            .Select(ParseLine)
            .Where(diagnostic => diagnostic is not null)
            .DistinctBy(diagnostic => $"{diagnostic!.FilePath}|{diagnostic.Line}|{diagnostic.Column}|{diagnostic.Code}|{diagnostic.Message}", StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return diagnostics!;
    }

    private static DiagnosticMessage? ParseLine(string line)
    {
        // Trimming lets indented lines match the anchored pattern.
        var match = DiagnosticRegex.Match(line.Trim());
        if (!match.Success)
        {
            return null;
        }

        return new DiagnosticMessage
        {
            Severity = NormalizeSeverity(match.Groups["severity"].Value),
            FilePath = NormalizePath(match.Groups["file"].Value),
            Line = ParseInt(match.Groups["line"].Value),
            Column = ParseInt(match.Groups["column"].Value),
            Code = match.Groups["code"].Value.Trim(),
            Message = match.Groups["message"].Value.Trim()
        };
    }

    private static IEnumerable<string> EnumerateLines(string value)
    {
        // Blank or null input yields no lines.
        return string.IsNullOrWhiteSpace(value) ? [] : value.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
    }

    private static int? ParseInt(string value) => int.TryParse(value, out var parsed) ? parsed : null;

    private static string NormalizePath(string value) => value.Trim().Replace('\\', '/');

    /// <summary>
    /// The pattern only admits "error" or "warning", so this only normalises their case.
    /// </summary>
    private static string NormalizeSeverity(string value) =>
        value.Equals("warning", StringComparison.OrdinalIgnoreCase) ? "Warning" : "Error";
}

public sealed class NpmDiagnosticParser
{
    private readonly TypeScriptDiagnosticParser _typeScriptDiagnosticParser = new();

    public IReadOnlyList<DiagnosticMessage> Parse(string? stdout, string? stderr)
    {
        // Nulls become empty, and the newline keeps stderr's first line separate from stdout's
        // last.
        var combined = string.Join(Environment.NewLine, new[] { stdout ?? string.Empty, stderr ?? string.Empty });
        var diagnostics = _typeScriptDiagnosticParser.Parse(combined).ToList();
        if (diagnostics.Count > 0)
        {
            return diagnostics;
        }

        // Fallback: the first trimmed line starting with "npm ERR!" or containing "error"
        // anywhere, in any case.
        var genericError = combined
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n')
            .Select(line => line.Trim())
            .FirstOrDefault(line => line.StartsWith("npm ERR!", StringComparison.OrdinalIgnoreCase) ||
                                   line.Contains("error", StringComparison.OrdinalIgnoreCase));

        return string.IsNullOrWhiteSpace(genericError)
            ? []
            : [new DiagnosticMessage { Severity = "Error", Code = "NPM", Message = genericError }];
    }
}
