/*
 * Turns the captured stderr and stdout of validation commands into structured diagnostics with
 * file, line, column, code and message. Parse reads each command's stderr lines before its stdout
 * lines and tries three line patterns in a fixed order. It stops collecting once the limit is
 * reached. If a command exits non-zero while the list is still empty, a synthetic
 * VALIDATION_FAILED entry is added. The result is then deduplicated case-insensitively and cut to
 * the limit.
 */
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class ValidationDiagnosticParser : IValidationDiagnosticParser
{
    /// <summary>
    /// Matches compiler-style lines such as "src/A.cs(12,5): error CS1002: ; expected"; the
    /// optional code must be letters followed by digits.
    /// </summary>
    private static readonly Regex DotNetRegex =
        new(
            @"^(?<file>.+?)\((?<line>\d+),(?<column>\d+)\):\s*(?<severity>error|warning)\s*(?<code>[A-Za-z]+\d+)?\s*:\s*(?<message>.+)$",
            RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches lines such as "src/a.ts:3:7 - error TS2322: message"; because the file group
    /// excludes colons, a drive-letter path like "C:\a.ts" cannot match.
    /// </summary>
    private static readonly Regex TypeScriptRegex =
        new(
            "^(?<file>[^\\r\\n:]+):(?'line'\\d+):(?'column'\\d+)\\s*-\\s*(?<severity>error|warning)\\s*(?<code>[A-Za-z0-9_-]+)?\\s*:?(?<message>.+)$",
            RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Catch-all "file:line:col: text" pattern with no severity; the optional code group greedily
    /// takes the first word, so "a.c:1:2: unused variable" gives code "unused" and message
    /// "variable".
    /// </summary>
    private static readonly Regex GenericColonRegex =
        new(
            @"^(?<file>[^\r\n:]+):(?'line'\d+):(?'column'\d+):\s*(?<code>[A-Za-z0-9_-]+)?\s*(?<message>.+)$",
            RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public IReadOnlyList<ValidationDiagnosticError> Parse(
        IReadOnlyList<ValidationCommandExecution> commandResults,
        int maxDiagnostics)
    {
        if (commandResults.Count == 0)
        {
            return Array.Empty<ValidationDiagnosticError>();
        }

        // Zero or negative limits become 1, so at least one diagnostic can be returned.
        var boundedLimit = Math.Max(1, maxDiagnostics);
        var diagnostics = new List<ValidationDiagnosticError>();

        foreach (var command in commandResults)
        {
            // Checked before each command, so once the limit is hit, later commands are skipped
            // entirely, including their fallback entry.
            if (diagnostics.Count >= boundedLimit)
            {
                break;
            }

            // Stderr comes first, so its diagnostics take the limited slots before stdout's.
            var lines = EnumerateLines(command.StdErr)
                .Concat(EnumerateLines(command.StdOut))
                .ToArray();

            foreach (var line in lines)
            {
                if (diagnostics.Count >= boundedLimit)
                {
                    break;
                }

                if (!TryParseLine(line, out var diagnostic))
                {
                    continue;
                }

                diagnostics.Add(diagnostic!);
            }

            // Count is the running total across all commands, so the fallback is added only while
            // nothing at all has been collected yet.
            if (diagnostics.Count == 0 && command.ExitCode != 0)
            {
                diagnostics.Add(
                    new ValidationDiagnosticError
                    {
                        File = string.Empty,
                        Line = 0,
                        Column = 0,
                        Code = "VALIDATION_FAILED",
                        Message = BuildFallbackMessage(command)
                    });
            }
        }

        // The key joins the normalized file, line, column, code and message; with
        // OrdinalIgnoreCase, entries differing only in case collapse to the first one seen.
        return diagnostics
            .DistinctBy(
                (ValidationDiagnosticError error) =>
                    $"{NormalizePath(error.File)}|{error.Line}|{error.Column}|{error.Code}|{error.Message}",
                StringComparer.OrdinalIgnoreCase)
            .Take(boundedLimit)
            .ToArray();
    }

    private static bool TryParseLine(string line, out ValidationDiagnosticError? diagnostic)
    {
        diagnostic = null;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        // Order matters: a line that fits several patterns is taken by the first that matches.
        var parsed =
            ParseWithRegex(line, DotNetRegex)
            ?? ParseWithRegex(line, TypeScriptRegex)
            ?? ParseWithRegex(line, GenericColonRegex);

        if (parsed is null)
        {
            return false;
        }

        diagnostic = parsed;
        return true;
    }

    private static ValidationDiagnosticError? ParseWithRegex(string line, Regex regex)
    {
        // Trimming first lets indented output lines still satisfy the anchored patterns.
        var match = regex.Match(line.Trim());
        if (!match.Success)
        {
            return null;
        }

        var file = match.Groups["file"].Value.Trim();
        // Non-numeric or out-of-range numbers become 0 through ParseInt.
        var lineNumber = ParseInt(match.Groups["line"].Value);
        var column = ParseInt(match.Groups["column"].Value);
        var code = match.Groups["code"].Value.Trim();
        var message = match.Groups["message"].Value.Trim();

        return new ValidationDiagnosticError
        {
            File = NormalizePath(file),
            Line = lineNumber,
            Column = column,
            Code = string.IsNullOrWhiteSpace(code) ? "UNKNOWN" : code,
            Message = message
        };
    }

    /// <summary>
    /// CRLF is folded to LF before splitting; null or whitespace-only content yields no lines.
    /// </summary>
    private static IEnumerable<string> EnumerateLines(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return Array.Empty<string>();
        }

        return content
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n');
    }

    private static int ParseInt(string value)
    {
        return int.TryParse(value, out var parsed) ? parsed : 0;
    }

    private static string NormalizePath(string path)
    {
        // Backslashes become forward slashes, so "src\A.cs" and "src/A.cs" dedupe as one file;
        // leading slashes are kept.
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().Replace('\\', '/');
    }

    /// <summary>
    /// Prefers the first non-blank stderr line, then the first non-blank stdout line, and otherwise
    /// names the command and its exit code.
    /// </summary>
    private static string BuildFallbackMessage(ValidationCommandExecution command)
    {
        var stderr = command.StdErr;
        var stdout = command.StdOut;
        var firstStderrLine = EnumerateLines(stderr)
            .FirstOrDefault(line => !string.IsNullOrWhiteSpace(line));
        if (firstStderrLine is not null)
        {
            return firstStderrLine.Trim();
        }

        var firstStdoutLine = EnumerateLines(stdout)
            .FirstOrDefault(line => !string.IsNullOrWhiteSpace(line));
        if (firstStdoutLine is not null)
        {
            return firstStdoutLine.Trim();
        }

        return $"Validation command '{command.Command}' failed with exit code {command.ExitCode}.";
    }
}
