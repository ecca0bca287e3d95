/*
 * AddedMembers compares the quoted identifier-like literals of original and proposed text, and
 * reports each new literal on a proposed line together with the literals that line already shared
 * with the original. FindMissingMentions takes one such member and its siblings and slides a
 * 12-line window through each file. In each file the first window quoting every sibling decides
 * the outcome: it is reported when the member is not quoted there, and the file is passed over
 * otherwise. Only literals inside single or double quotes count as mentions.
 */
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// Detects a quoted literal newly added beside sibling literals, and finds
/// windows of lines elsewhere that mention every sibling but not the new
/// member. Works on text alone; no build or network I/O.
/// </summary>
public static class ParallelMemberCompleteness
{
    /// <summary>A window of lines that mentions every sibling but not the member.</summary>
    public sealed record MissingMention(
        string Member,
        string RelativePath,
        int Line,
        IReadOnlyList<string> Siblings);

    /// <summary>
    /// Window length includes its starting line; windows near the end of a file are shorter.
    /// </summary>
    private const int WindowLines = 12;
    /// <summary>
    /// AddedMembers also skips any line with this many distinct literals or fewer.
    /// </summary>
    private const int MinimumSiblings = 3;

    /// <summary>
    /// Both alternatives capture into the same "value" group, so which quote was used does not
    /// matter; words containing dots or spaces never match.
    /// </summary>
    private static readonly Regex QuotedLiteral = new(
        @"'(?<value>[A-Za-z_][A-Za-z0-9_-]*)'|""(?<value>[A-Za-z_][A-Za-z0-9_-]*)""",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static IReadOnlyList<(string Value, IReadOnlyList<string> Siblings)>
        AddedMembers(string original, string proposed)
    {
        if (string.IsNullOrWhiteSpace(proposed))
        {
            return Array.Empty<(string, IReadOnlyList<string>)>();
        }
        // Taken from the whole original, so a value quoted anywhere there counts as existing on
        // every line.
        var before = Literals(original);
        var result = new List<(string, IReadOnlyList<string>)>();
        foreach (var line in Lines(proposed))
        {
            var after = QuotedLiteral.Matches(line)
                .Select(match => match.Groups["value"].Value)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // For example, a proposed line quoting 'a','b','c','d' where the original had a, b and
            // c reports d with siblings a, b, c; if the original had only a and b, c and d each
            // have two siblings and nothing is reported.
            if (after.Length <= MinimumSiblings)
            {
                continue;
            }
            foreach (var candidate in after.Where(value => !before.Contains(value)))
            {
                var siblings = after.Where(value =>
                        !string.Equals(value, candidate, StringComparison.Ordinal)
                        && before.Contains(value))
                    .ToArray();
                if (siblings.Length >= MinimumSiblings)
                {
                    result.Add((candidate, siblings));
                }
            }
        }
        return result;
    }

    public static IReadOnlyList<MissingMention> FindMissingMentions(
        string member,
        IReadOnlyList<string> siblings,
        IReadOnlyDictionary<string, string> files)
    {
        // A blank member, fewer siblings than the minimum, or no files gives an empty list.
        if (string.IsNullOrWhiteSpace(member) || siblings.Count < MinimumSiblings
            || files.Count == 0)
        {
            return Array.Empty<MissingMention>();
        }
        var result = new List<MissingMention>();
        foreach (var (relative, text) in files)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }
            var lines = Lines(text);
            for (var first = 0; first < lines.Length; first++)
            {
                var last = Math.Min(lines.Length, first + WindowLines);
                var window = string.Join("\n", lines[first..last]);
                if (!siblings.All(sibling => MentionsLiteral(window, sibling)))
                {
                    continue;
                }
                // The first window holding all siblings decides the file, so one that also quotes
                // the member ends the scan without a report.
                if (MentionsLiteral(window, member))
                {
                    break;
                }
                // Line is the 1-based number of the window's first line.
                result.Add(new MissingMention(member, relative, first + 1, siblings));
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// The opening and closing quotes may differ, so 'x" also counts, and Regex.Escape keeps
    /// special characters literal.
    /// </summary>
    private static bool MentionsLiteral(string content, string value) =>
        Regex.IsMatch(
            content,
            @"['""]" + Regex.Escape(value) + @"['""]",
            RegexOptions.CultureInvariant);

    private static HashSet<string> Literals(string content)
    {
        return string.IsNullOrWhiteSpace(content)
            ? new HashSet<string>(StringComparer.Ordinal)
            : QuotedLiteral.Matches(content)
                .Select(match => match.Groups["value"].Value)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Only CRLF is normalized, so a lone CR stays inside a line.
    /// </summary>
    private static string[] Lines(string content)
    {
        return content.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
    }
}
