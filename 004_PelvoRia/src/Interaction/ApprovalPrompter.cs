/*
 * Asks a person at a text console to approve a tool action, apply or reject a set of pending
 * patches, or answer a clarification question, and turns each reply into a PromptDecision or an
 * answer string. Every read goes through ReadLineAsync, so cancellation ends a wait. All framed
 * output goes through WriteBox, which clips each line to the box's inner width before Box renders
 * it. Replies are trimmed and lower-cased, unknown replies repeat the prompt, and closed input
 * counts as a denial.
 */
using System.Text.Json;
using PelvoRia.Rendering;

namespace PelvoRia.Interaction;

public sealed class ApprovalPrompter
{
    private readonly TextReader input;
    private readonly ConsoleSurface output;
    private readonly Theme theme;
    private readonly int visibleDiffLines;
    private readonly int width;

    public ApprovalPrompter(TextReader input, TextWriter output, int visibleDiffLines = 20, int width = 100)
    {
        this.input = input;
        // A plain writer is wrapped with a theme that has colour off and Unicode glyphs on; a
        // ConsoleSurface keeps its own theme.
        this.output = output as ConsoleSurface ?? new ConsoleSurface(output, new Theme(false, false));
        theme = this.output.Theme;
        // Clamped to at least 4 diff lines and 40 columns, so a 10-column request still renders at
        // 40.
        this.visibleDiffLines = Math.Max(4, visibleDiffLines);
        this.width = Math.Max(40, width);
    }

    public async Task<PromptDecision> PromptActionAsync(CliActionRequest action, CancellationToken cancellationToken)
    {
        // With no targets the box names a generic target instead of showing an empty line.
        var targets = action.Targets.Count == 0 ? "the requested target" : string.Join(", ", action.Targets);
        var excluded = new List<string>();
        // Each optional promotion gets its own yes/no question before the main prompt; an empty
        // reply means yes.
        foreach (var optional in action.OptionalPromotions ?? [])
        {
            while (true)
            {
                await output.WriteLineAsync($"Include regression test {optional.Path} (proof {optional.ProofId})? [Y/n]");
                var answer = (await ReadLineAsync(cancellationToken))?.Trim().ToLowerInvariant();
                // Closed input ends the whole prompt as a denial, even if promotions remain
                // unasked.
                if (answer is null) return new("deny", "once", "input closed before approval");
                if (answer is "" or "y") break;
                // Any answer other than "", "y" or "n" repeats the same question.
                if (answer is "n") { excluded.Add(optional.Id); break; }
            }
        }
        if (action.Probe)
        {
            // Probes print their command and source before the box, and only once, outside the
            // retry loop.
            await output.WriteLineAsync("Model-written probe is not isolated: it may access files and network outside the scratch copy.");
            await output.WriteLineAsync(action.Command ?? "");
            await output.WriteLineAsync(action.ProbeSource ?? "");
        }
        while (true)
        {
            // An offer with a description shows that description; otherwise the box asks about the
            // tool and its targets.
            if (action.Offer && !string.IsNullOrWhiteSpace(action.Description))
                WriteBox("Suggested", new[] { action.Description! });
            else
                WriteBox($"Allow {action.Tool}?", new[] { targets });
            // Probe prompts swap the session and always grants for a task-scoped probe grant.
            if (action.Probe)
                await output.WriteLineAsync("  [y] once   [p] Allow probes in this project for this task   [n] deny   [f] feedback");
            else
                await output.WriteLineAsync($"  {theme.Style("[y]", ThemeRole.Emphasis)} once   {theme.Style("[s]", ThemeRole.Emphasis)} this session   {theme.Style("[a]", ThemeRole.Emphasis)} always   {theme.Style("[n]", ThemeRole.Emphasis)} deny   {theme.Style("[f]", ThemeRole.Emphasis)} feedback");
            await output.WriteAsync("> ");
            var choice = (await ReadLineAsync(cancellationToken))?.Trim().ToLowerInvariant();
            // Unmatched replies, including "s" or "a" for a probe and "p" for anything else, fall
            // out of the switch and redraw the box.
            switch (choice)
            {
                // Excluded promotion ids are sent only when at least one was refused; otherwise
                // the field stays null.
                case "y": return new("approve", "once", null, excluded.Count is 0 ? null : excluded);
                case "p" when action.Probe: return new("approve", "task-probes");
                case "s" when !action.Probe: return new("approve", "session", null, excluded.Count is 0 ? null : excluded);
                case "a" when !action.Probe: return new("approve", "always", null, excluded.Count > 0 ? excluded : null);
                case "n": return new("deny", "once");
                case "f":
                    await output.WriteAsync("Feedback: ");
                    // The feedback line is taken as is; if input closes here the feedback is null.
                    return new("deny", "once", await ReadLineAsync(cancellationToken));
                case null: return new("deny", "once", "input closed before approval");
            }
        }
    }

    public async Task<PromptDecision> PromptChangesAsync(IReadOnlyList<CliPendingPatch> patches, CancellationToken cancellationToken)
    {
        // The first view shows the clipped diffs; [d] redraws them in full and then asks again.
        await WriteDiffsAsync(patches, false, cancellationToken);
        while (true)
        {
            await output.WriteLineAsync($"  {theme.Style("[y]", ThemeRole.Emphasis)} apply   {theme.Style("[n]", ThemeRole.Emphasis)} reject   {theme.Style("[c]", ThemeRole.Emphasis)} reject with comment   {theme.Style("[d]", ThemeRole.Emphasis)} full diff");
            await output.WriteAsync("> ");
            var choice = (await ReadLineAsync(cancellationToken))?.Trim().ToLowerInvariant();
            switch (choice)
            {
                case "y": return new("approve", "once");
                case "n": return new("deny", "once");
                case "c":
                    await output.WriteAsync("Comment: ");
                    return new("deny", "once", await ReadLineAsync(cancellationToken));
                // Showing the full diff breaks out of the switch only, so the loop prints the
                // choices again.
                case "d": await WriteDiffsAsync(patches, true, cancellationToken); break;
                case null: return new("deny", "once", "input closed before approval");
            }
        }
    }

    public async Task<string?> PromptClarificationAsync(
        string question,IReadOnlyList<ClarificationChoice> choices,CancellationToken cancellationToken)
    {
        await output.WriteLineAsync(question);
        for (var index = 0; index < choices.Count; index++)
        {
            var choice = choices[index];
            // Choices are numbered from 1, with the description appended only when it is not
            // blank.
            await output.WriteLineAsync(string.IsNullOrWhiteSpace(choice.Description)? $"  {index + 1}. {choice.Label}": $"  {index + 1}. {choice.Label} - {choice.Description}");
        }
        if (choices.Count > 0) await output.WriteLineAsync("Type a number, or your own answer.");
        await output.WriteAsync("> ");
        var answer = (await ReadLineAsync(cancellationToken))?.Trim();
        // Blank or closed input yields null, which the coordinator treats as declining to answer.
        if (string.IsNullOrWhiteSpace(answer)) return null;
        // A number within 1..Count picks that choice's Value: with three choices "2" returns the
        // second Value, while "5" is returned as the literal text "5".
        return int.TryParse(answer, out var selected) && selected >= 1 && selected <= choices.Count? choices[selected - 1].Value: answer;
    }

    /// <summary>
    /// The console reader does not watch the token while it waits, so the read is left behind and
    /// Ctrl+C ends the prompt at once.
    /// </summary>
    private Task<string?> ReadLineAsync(CancellationToken cancellationToken) => Task.Run(input.ReadLine).WaitAsync(cancellationToken);

    private async Task WriteDiffsAsync(IReadOnlyList<CliPendingPatch> patches, bool full, CancellationToken cancellationToken)
    {
        var lines = new List<(string Text, ThemeRole? Role)>();
        foreach (var patch in patches)
        {
            lines.Add((patch.TargetPath, ThemeRole.Path));
            // CRLF is folded to LF before splitting, so Windows-style diffs do not leave a
            // trailing carriage return on each line; a missing diff becomes a single placeholder
            // line.
            var raw = (patch.Diff ?? "(diff unavailable)").Replace("\r\n", "\n").Split('\n');
            // With the default of 20 visible lines, a 30-line diff shows 20 lines plus a note that
            // 10 more remain.
            var count = full ? raw.Length : Math.Min(raw.Length, visibleDiffLines);
            for (var index = 0; index < count; index++)
                lines.Add((raw[index], raw[index].StartsWith('+') && !raw[index].StartsWith("+++") ? ThemeRole.DiffAdded : raw[index].StartsWith('-') && !raw[index].StartsWith("---") ? ThemeRole.DiffRemoved : ThemeRole.DiffContext));
            if (!full && raw.Length > count)
                lines.Add(($"{theme.Ellipsis} {raw.Length - count} more lines; choose [d] for the full diff", ThemeRole.Muted));
        }
        // All patches share one box under a single approval title, matching their shared approval
        // id.
        WriteBox("Approve this change?", lines);
        await Task.CompletedTask;
    }

    private void WriteBox(string title, IEnumerable<string> lines) =>
        WriteBox(title, lines.Select(line => (line, (ThemeRole?)null)));

    private void WriteBox(string title, IEnumerable<(string Text, ThemeRole? Role)> lines)
    {
        var inner = Box.InnerWidth(width);
        var bounded = lines.Select(line =>
        {
            // Length is measured before styling, so escape codes never count; a long line is cut
            // so that text plus ellipsis fills exactly the inner width.
            var text = line.Text.Length <= inner ? line.Text : line.Text[..(inner - theme.Ellipsis.Length)] + theme.Ellipsis;
            // Unstyled lines pass through unchanged; styled lines pick up colour only when the
            // theme has colour on.
            return line.Role is { } role ? theme.Style(text, role) : text;
        }).ToArray();
        foreach (var row in Box.Render(theme, theme.Style(title, ThemeRole.ApprovalTitle), ThemeRole.ApprovalBorder, bounded, width))
            output.WriteLine(row);
    }
}

public sealed record ClarificationChoice(string Label, string Value, string? Description)
{
    /// <summary>
    /// Returns an empty list when the result is missing, not a JSON object, or has no
    /// "clarificationOptions" array.
    /// </summary>
    public static IReadOnlyList<ClarificationChoice> From(JsonElement? result)
    {
        if (result is not { ValueKind: JsonValueKind.Object } value
            || !value.TryGetProperty("clarificationOptions", out var options)
            || options.ValueKind is not JsonValueKind.Array) return [];
        var values = new List<ClarificationChoice>();
        foreach (var option in options.EnumerateArray())
        {
            // Non-object entries are skipped, as are objects lacking a non-blank label or value;
            // the description is optional.
            if (option.ValueKind is not JsonValueKind.Object) continue;
            var label = Text(option, "label");
            var valueText = Text(option, "value");
            if (label is not null && valueText is not null) values.Add(new(label, valueText, Text(option, "description")));
        }
        return values;
    }

    /// <summary>
    /// Yields the string only when the property exists, is a JSON string and is not blank;
    /// otherwise null.
    /// </summary>
    private static string? Text(JsonElement option, string name) =>
        option.TryGetProperty(name, out var value)
        && value.ValueKind is JsonValueKind.String
        && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString() : null;
}
