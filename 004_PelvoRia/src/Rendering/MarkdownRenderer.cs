/*
 * Turns Markdown text into a list of terminal lines, each already styled through the theme and
 * wrapped to a column width. Render walks the lines once and sorts each into one of five kinds: a
 * code fence, a pipe table, a blank line, a heading, or an ordinary or list paragraph. Paragraph
 * text is parsed into role-tagged spans by ParseInline, and Wrap then flattens those spans to
 * single characters so that it can break lines without losing each character's role. Style joins
 * runs of characters that share a role back together before the theme colors them.
 */
namespace PelvoRia.Rendering;

public sealed class MarkdownRenderer
{
    private Theme theme;
    public MarkdownRenderer(Theme theme) { this.theme = theme; }

    /// <summary>
    /// The indent is added in front of every output line, so it counts against the width.
    /// </summary>
    public IReadOnlyList<string> Render(string markdown, int width, int indent)
    {
        // Both CRLF and lone CR endings are turned into LF first, so each source line splits
        // cleanly.
        string[] lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        List<string> rendered = new();
        bool inFence = false;
        for (int index = 0; index < lines.Length; index++)
        {
            string line = lines[index];
            string trimmed = line.TrimStart();
            // A fence line only flips the state and is never printed itself. An unclosed fence
            // mutes everything up to the end of the input.
            if (trimmed.StartsWith("```", StringComparison.Ordinal)) { inFence = !inFence; continue; }
            // Fenced lines are clipped rather than wrapped, and the width left for them never
            // drops below 1.
            if (inFence) { string padding=new(' ',indent+4); rendered.Add(padding+theme.Style(Clip(line,Math.Max(1,width-padding.Length)),ThemeRole.Muted)); continue; }
            IReadOnlyList<string> cells = TableCells(line);
            // A table is recognized only when a row with at least two cells is followed by a
            // separator with the same number of cells.
            if (cells.Count > 1 && index + 1 < lines.Length && IsTableSeparator(lines[index + 1], cells.Count))
            {
                // This skips the separator row. The header row is never printed on its own; its
                // cells become labels instead.
                index++;
                while (index + 1 < lines.Length)
                {
                    IReadOnlyList<string> row = TableCells(lines[index + 1]);
                    // A row with a different cell count ends the table, and the loop then handles
                    // that row as normal text.
                    if (row.Count != cells.Count) break;
                    index++;
                    // Each column is printed as "header: value", wrapped, with continuation lines
                    // indented two spaces more. For example, header "Name" and value "x" give
                    // "Name: x".
                    for (int column = 0; column < cells.Count; column++) { var spans = new[] { new Span(RemoveInlineMarkers(cells[column])+": ", ThemeRole.Emphasis) }.Concat(ParseInline(row[column])).ToArray(); string p=new(' ',indent); rendered.AddRange(Wrap(spans,width,p,p+"  ")); }
                    rendered.Add(string.Empty);
                }
                continue;
            }
            if (string.IsNullOrWhiteSpace(line)) { rendered.Add(string.Empty); continue; }
            string value = trimmed;
            ThemeRole? heading = null;
            int hashes = value.TakeWhile(character => character == '#').Count();
            // Only one to six '#' followed by a space count as a heading, so "#Title" and "#######
            // x" stay as plain text. The whole heading is emphasized and its inline markers are
            // removed.
            if (hashes is >= 1 and <= 6 && value.Length > hashes && value[hashes] == ' ') { value = value[(hashes + 1)..]; heading = ThemeRole.Emphasis; }
            string marker = ListMarker(value); if (marker.Length > 0) value = value[marker.Length..];
            // The continuation prefix is all spaces as wide as the indent plus the marker, so
            // wrapped list text lines up under the first word.
            string first = new string(' ', indent) + marker; string continuation = new string(' ', first.Length);
            var spansToWrap = heading is null ? ParseInline(value) : new[] { new Span(RemoveInlineMarkers(value), heading) };
            rendered.AddRange(Wrap(spansToWrap, width, first, continuation));
        }
        return rendered;
    }

    private static IReadOnlyList<string> TableCells(string source)
    {
        // An escaped \| stays a literal pipe. A pipe inside a backtick run only splits cells once
        // a closing run of the same length has been seen.
        string value = source.Trim(); if (!value.Contains('|')) return Array.Empty<string>();
        List<string> cells = new(); System.Text.StringBuilder current = new(); int tick=0;
        for (int index = 0; index < value.Length; index++)
        {
            char character = value[index];
            if (character == '\\' && index + 1 < value.Length && value[index + 1] == '|') { current.Append('|'); index++; continue; }
            if (character == '`') { int n=1; while(index+n<value.Length && value[index+n]=='`')n++; if(tick==0)tick=n; else if(tick==n)tick=0; current.Append('`',n); index+=n-1; continue; }
            if (character == '|' && tick == 0) { cells.Add(current.ToString().Trim()); current.Clear(); continue; }
            current.Append(character);
        }
        cells.Add(current.ToString().Trim());
        // A leading pipe creates an empty first cell, which is dropped here. For example, "| a | b
        // |" gives "", "a", "b", "" and then ends as "a", "b".
        if (value.StartsWith('|')) cells.RemoveAt(0);
        if (value.EndsWith('|') && cells.Count > 0 && cells[^1].Length == 0) cells.RemoveAt(cells.Count - 1);
        return cells;
    }
    /// <summary>
    /// After colons are trimmed from the ends, every cell must be three or more dashes, so ":---:"
    /// passes and "--" fails.
    /// </summary>
    private static bool IsTableSeparator(string source, int columns) => TableCells(source) is { Count: var count } cells && count == columns && cells.All(cell => { string c=cell.Trim(':'); return c.Length>=3 && c.All(character=>character=='-'); });

    private IReadOnlyList<string> Wrap(IReadOnlyList<Span> spans, int width, string firstPrefix, string continuationPrefix)
    {
        List<Character> characters = spans.SelectMany(span => span.Text.Select(value => new Character(value, span.Role))).ToList();
        List<string> output = new(); bool first = true;
        while (characters.Count > 0 && char.IsWhiteSpace(characters[0].Value)) characters.RemoveAt(0);
        while (characters.Count > 0)
        {
            string prefix = first ? firstPrefix : continuationPrefix;
            // Each line may use at least 10 characters, so a long prefix can push a line past the
            // width. For example, width 20 and prefix "  " leave 18.
            int take = Math.Min(Math.Max(10, width - prefix.Length), characters.Count);
            // The break goes at the last whitespace within the budget. If there is none, the word
            // is cut hard at the budget.
            if (take < characters.Count) { int breakAt = -1; for (int index = take - 1; index >= 0; index--) if (char.IsWhiteSpace(characters[index].Value)) { breakAt = index; break; } if (breakAt > 0) take = breakAt; }
            var line = characters.Take(take).ToList();
            while (line.Count > 0 && char.IsWhiteSpace(line[^1].Value)) line.RemoveAt(line.Count - 1);
            output.Add(prefix + Style(line));
            characters.RemoveRange(0, take);
            while (characters.Count > 0 && char.IsWhiteSpace(characters[0].Value)) characters.RemoveAt(0);
            first = false;
        }
        // Empty text still yields one line holding the prefix, such as a bare "- " list item.
        if (output.Count == 0) output.Add(firstPrefix);
        return output;
    }

    private string Style(IReadOnlyList<Character> characters)
    {
        List<string> pieces = new();
        for (int start = 0; start < characters.Count;)
        {
            ThemeRole? role = characters[start].Role; int end = start + 1;
            while (end < characters.Count && characters[end].Role == role) end++;
            string text = new string(characters.Skip(start).Take(end - start).Select(item => item.Value).ToArray());
            pieces.Add(role is null ? text : theme.Style(text, role.Value)); start = end;
        }
        return string.Concat(pieces);
    }
    private static IReadOnlyList<Span> ParseInline(string value)
    {
        List<Span> spans = new(); int index = 0;
        while (index < value.Length)
        {
            // Inline spans are tried in this order: ** bold (with nested markers removed), `code`,
            // then *emphasis*, which must not be empty.
            if (index + 1 < value.Length && value[index] == '*' && value[index + 1] == '*') { int closing = value.IndexOf("**", index + 2, StringComparison.Ordinal); if (closing >= 0) { spans.Add(new Span(RemoveInlineMarkers(value[(index + 2)..closing]), ThemeRole.Emphasis)); index = closing + 2; continue; } }
            if (value[index] == '`') { int closing = value.IndexOf('`', index + 1); if (closing >= 0) { spans.Add(new Span(value[(index + 1)..closing], ThemeRole.Code)); index = closing + 1; continue; } }
            if (value[index] == '*') { int closing = value.IndexOf('*', index + 1); if (closing > index + 1) { spans.Add(new Span(value[(index + 1)..closing], ThemeRole.Emphasis)); index = closing + 1; continue; } }
            // Plain text runs up to the next '*' or '`'. When a marker has no closing partner,
            // exactly one character is taken, so the marker is printed literally and the loop
            // still moves forward.
            int next = value.IndexOf('*', index); int tick = value.IndexOf('`', index); int end = new[] { next, tick }.Where(position => position >= 0).DefaultIfEmpty(value.Length).Min(); if (end == index) end++; spans.Add(new Span(value[index..end], null)); index = end;
        }
        return spans;
    }
    private static string RemoveInlineMarkers(string value) => value.Replace("**", string.Empty).Replace("`", string.Empty);
    private static string ListMarker(string value)
    {
        // "* " is taken as a list marker here before ParseInline runs, so it is never read as
        // emphasis.
        if (value.StartsWith("- ", StringComparison.Ordinal) || value.StartsWith("* ", StringComparison.Ordinal)) return value[..2];
        int index = 0; while (index < value.Length && char.IsDigit(value[index])) index++;
        return index > 0 && index + 1 < value.Length && value[index] == '.' && value[index + 1] == ' ' ? value[..(index + 2)] : string.Empty;
    }
    /// <summary>
    /// Text that is too long keeps width minus the ellipsis length characters, at least 1, and then
    /// the ellipsis. For example, width 10 with a one-character ellipsis keeps 9 characters.
    /// </summary>
    private string Clip(string value, int width) => value.Length <= width ? value : value[..Math.Max(1,width-theme.Ellipsis.Length)] + theme.Ellipsis;
    private sealed record Span(string Text, ThemeRole? Role);
    private sealed record Character(char Value, ThemeRole? Role);
}
