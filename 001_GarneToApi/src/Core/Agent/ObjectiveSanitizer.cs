/*
 * Cleans a free-text objective before use. Clean first unifies line endings and trims, then cuts
 * everything from the first line that is exactly one of the known context headings onward and
 * trims again. It then swaps a small fixed set of misspelled words for their corrections while
 * keeping each word's casing. Null or whitespace-only input yields an empty string.
 */
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent;

public static class ObjectiveSanitizer
{
    /// <summary>
    /// Multiline and case-insensitive: a heading counts only when it fills its whole line apart
    /// from spaces or tabs, so the same words inside a sentence do not cut the text.
    /// </summary>
    private static readonly Regex ContextBlockMarkerRegex = new(
        @"(?im)^[ \t]*(Referenced files context:|Referenced file context:|Active editor context:|Workspace context:|Available files:|Referenced files:|Target file references:)[ \t]*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Keys match case-insensitively, so "Palnner" and "PALNNER" both find the "palnner" entry.
    /// </summary>
    private static readonly Dictionary<string, string> ConservativeTypoCorrections = new(StringComparer.OrdinalIgnoreCase)
    {
        ["fenerate"] = "generate",
        ["palnner"] = "planner",
        ["inligned"] = "aligned",
        ["resnt"] = "resent"
    };

    public static string Clean(string? input)
    {
        var normalized = NormalizeWhitespace(input);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        var markerMatch = ContextBlockMarkerRegex.Match(normalized);
        var durableSegment = markerMatch.Success
            ? normalized[..markerMatch.Index]
            : normalized;

        return ApplyConservativeTypoCorrections(durableSegment.Trim());
    }

    public static string NormalizeWhitespace(string? input)
    {
        return (input ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Trim();
    }

    private static string ApplyConservativeTypoCorrections(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        // The lookarounds skip words that touch a dot, slash, backslash, at sign or hyphen, so
        // tokens inside paths and file names keep their spelling.
        return Regex.Replace(
            input,
            @"(?<![./\\@-])\b[A-Za-z][A-Za-z'-]*\b(?![./\\@-])",
            match =>
            {
                var source = match.Value;
                return ConservativeTypoCorrections.TryGetValue(source, out var correction)
                    ? PreserveCasing(source, correction)
                    : source;
            },
            RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Example: "PALNNER" becomes "PLANNER", "Palnner" becomes "Planner", and any other casing gets
    /// the lowercase correction.
    /// </summary>
    private static string PreserveCasing(string source, string correction)
    {
        if (source.All(char.IsUpper))
        {
            return correction.ToUpperInvariant();
        }

        if (char.IsUpper(source[0]))
        {
            return char.ToUpperInvariant(correction[0]) + correction[1..];
        }

        return correction;
    }
}
