/*
 * Turns a worker run into console text. RenderStart prints a one-line header and records the
 * workspace. RenderEvent is called once per streamed event and dispatches on the payload's
 * "eventName" to status lines, narration, tool rows, approval decisions and check results.
 * RenderEnd prints the final boxes and a usage footer. Fields carry state between calls: the last
 * status and a short narration window suppress repeats, the last action supplies tool rows that
 * lack one, the last tool row decides whether its result is shown, and the stored plan text hides
 * narration the plan already covered.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarneTo.Contracts.Worker;

namespace PelvoRia.Rendering;

public sealed class TextRenderer : IRunRenderer
{
    /// <summary>
    /// Case-insensitive map from a tool name to the badge label and kind shown on its row, so
    /// several names share one label: "read_file" and "read_file_lines" both show as "Read". A name
    /// that is not listed falls back in RenderTool to the raw name with BadgeKind.Other.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Label, BadgeKind Kind)> ToolNames =
        new Dictionary<string, (string Label, BadgeKind Kind)>(StringComparer.OrdinalIgnoreCase)
        {
            ["read_file"] = ("Read", BadgeKind.Inspect),
            ["read_file_lines"] = ("Read", BadgeKind.Inspect),
            ["search"] = ("Search", BadgeKind.Search),
            ["search_files"] = ("Search", BadgeKind.Search),
            ["list_dir"] = ("List", BadgeKind.Inspect),
            ["list_files"] = ("List", BadgeKind.Inspect),
            ["powershell_command"] = ("Run", BadgeKind.Run),
            ["run_command"] = ("Run", BadgeKind.Run),
            ["start_background_command"] = ("Run", BadgeKind.Run),
            ["write_file"] = ("Write", BadgeKind.Change),
            ["create_file"] = ("Create", BadgeKind.Change),
            ["apply_patch"] = ("Edit", BadgeKind.Change),
        };

    /// <summary>
    /// The final message goes here unless the exit code is 1. Every event row also goes here,
    /// except task_failed text, which goes to the error surface.
    /// </summary>
    private readonly ConsoleSurface output;
    private readonly ConsoleSurface error;
    private readonly RenderOptions options;
    private readonly Theme theme;
    private readonly MarkdownRenderer markdown;
    /// <summary>
    /// Holds up to five of the latest distinct narration lines in collapsed one-line form.
    /// Narration skips any message whose collapsed text matches one of them, not just the newest.
    /// </summary>
    private readonly Queue<string> recentNarration = new();
    /// <summary>
    /// One-line form of the status last shown. Status drops a message only when it equals this
    /// value, so a repeat separated by a different status prints again.
    /// </summary>
    private string? lastStatus;
    /// <summary>
    /// Most recent action object seen in an approval event. RenderTool uses it when a tool-started
    /// payload carries no action of its own.
    /// </summary>
    private JsonElement? lastAction;
    /// <summary>
    /// Set by RenderStart and null before it. While it is null, change rows and tool targets are
    /// printed without links.
    /// </summary>
    private string? workspace;
    /// <summary>
    /// Key "label|detail" of the previous tool row, compared by RenderTool to collapse consecutive
    /// identical rows.
    /// </summary>
    private string? lastRow;
    /// <summary>
    /// Tells RenderToolResult that the preceding tool row was hidden, so that row's result is
    /// hidden too.
    /// </summary>
    private bool repeatedRow;
    /// <summary>
    /// Marker-free, one-line body of the latest change plan. Empty until a plan arrives, so at
    /// first no applying_change narration is filtered.
    /// </summary>
    private string planText = string.Empty;

    /// <summary>
    /// Color is decided once, from the flags, environment hints, terminal state and JSON mode. The
    /// theme is built before the surfaces because writers that are not already ConsoleSurface
    /// instances are wrapped with it.
    /// </summary>
    public TextRenderer(TextWriter output, TextWriter error, RenderOptions options)
    {
        this.options = options;
        var color = ColorPolicy.ShouldUseColor(
            options.NoColor,
            options.NoColorEnvironment,
            options.ForceColorEnvironment,
            options.ColorAlways,
            options.OutputIsTerminal,
            options.Json);
        theme = new Theme(color, options.Ascii) { Hyperlinks = options.Hyperlinks };
        this.output = output as ConsoleSurface ?? new ConsoleSurface(output, theme, null);
        this.error = error as ConsoleSurface ?? new ConsoleSurface(error, theme, null);
        markdown = new MarkdownRenderer(theme);
    }

    /// <summary>
    /// Boxes never exceed 100 columns: a width of 140 gives 100, while 80 stays 80.
    /// </summary>
    private int BoxWidth => Math.Min(options.Width, 100);

    public void RenderStart(RunDescriptor descriptor)
    {
        // Recorded before the Quiet check, so the workspace is known whatever the output mode.
        workspace = descriptor.Workspace;
        if (options.Quiet)
        {
            return;
        }

        // The header names the model, or else the provider, or else the "automatic routing" text
        // when neither is set.
        var route = descriptor.Model ?? descriptor.Provider ?? "automatic routing";
        output.Write(" ");
        // The inline mark is drawn only for colored terminal output that is not JSON or CI and has
        // a non-default depth.
        if (theme.Color && options.OutputIsTerminal && !options.Json && !options.Ci && options.Depth != default)
        {
            output.Write(Banner.InlineMark(options.Ascii, options.Depth) + " ");
        }

        output.Write(theme.Style("GarneTo", ThemeRole.Emphasis));
        output.WriteLine(theme.Style($"  {route} · {descriptor.Mode} · {descriptor.Workspace}", ThemeRole.Muted));
    }

    public void RenderEvent(WorkerTaskEvent item)
    {
        // Non-object payloads carry no named fields to read, so they produce no output at all.
        if (item.Payload.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var payload = item.Payload;
        var eventName = String(payload, "eventName");
        var message = String(payload, "message") ?? string.Empty;

        // Background completions are the only events printed in quiet mode. There they appear as
        // plain markdown; otherwise they appear as a boxed summary.
        if (eventName == "background_completion")
        {
            if (options.Quiet)
            {
                foreach (var line in markdown.Render(message, options.Width, 0))
                {
                    output.WriteLine(line);
                }
            }
            else
            {
                WriteBox(output, theme.Style("Background task complete", ThemeRole.Success), ThemeRole.Muted, SummaryBody(message));
            }

            return;
        }

        // Every other event is silent in quiet mode, including the check rows handled after the
        // switch.
        if (options.Quiet)
        {
            return;
        }

        switch (eventName)
        {
            case "step_started":
            case "step_completed":
                // Step start and finish lines appear only in verbose mode, collapsed to one muted
                // line.
                if (options.Verbose)
                {
                    output.WriteStyledLine("  · " + OneLine(message), ThemeRole.Muted);
                }

                break;
            case "task_started":
            case "task_completed":
            case "git_assistance":
            case "status_update":
            case "approval_apply_requested":
            case "approval_apply_completed":
                // The role comes from the step fields, so diagnosis-type steps get the cause
                // styling. Consecutive identical statuses are collapsed inside Status.
                Status(message, PhaseRole(payload));
                break;
            case "system_step":
                var systemStep = Object(payload, "systemStep");
                if (systemStep.HasValue)
                {
                    output.WriteStyledLine(
                        "  · " + SystemStepLabels.Label(systemStep.Value),
                        SystemStepLabels.Failed(systemStep.Value) ? ThemeRole.Warning : ThemeRole.Muted);
                }

                break;
            case "llm_reasoning":
                // In verbose mode the reasoning is prefixed and muted. The prefix is part of the
                // text Narration deduplicates, so a prefixed line and an unprefixed one never
                // count as equal.
                Narration(options.Verbose ? "[thinking] " + message : message, options.Verbose);
                break;
            case "agent_narration":
                var narration = Object(payload, "narration");
                // Prefers the narration object's "content" and falls back to the top-level message
                // when it is absent or not a string.
                var content = narration.HasValue ? String(narration.Value, "content") ?? message : message;
                switch (narration.HasValue ? String(narration.Value, "eventType") : null)
                {
                    // Narration of this type prints nothing.
                    case "background_result":
                        break;
                    case "change_plan":
                        Plan(content);
                        break;
                    case "applying_change":
                        // Skipped when its marker-free one-line text occurs inside the stored
                        // plan, compared by case. For example, plan "Edit the parser. Add tests."
                        // hides narration "**Add tests.**".
                        if (!planText.Contains(OneLine(RemoveMarkers(content)), StringComparison.Ordinal))
                        {
                            Narration(content, true);
                        }

                        break;
                    default:
                        Narration(content, false);
                        break;
                }

                break;
            case "action_auto_approved":
                // Only the payload's own action is taken here, so an auto-approval without one
                // clears lastAction. The approval-required case below keeps the previous action
                // instead.
                lastAction = Object(payload, "actionRequest") ?? Object(payload, "action");
                if (options.Verbose)
                {
                    output.WriteStyledLine("  (auto-approved by setting)", ThemeRole.Muted);
                }

                break;
            case "investigation_tool_started":
                // Tool rows and their results arrive as separate events. RenderTool sets
                // repeatedRow, which RenderToolResult reads for the next result.
                RenderTool(payload);
                break;
            case "read_only_investigation":
                RenderToolResult(message);
                break;
            case "action_approval_required":
                lastAction = Object(payload, "actionRequest") ?? Object(payload, "action") ?? lastAction;
                if (options.Verbose)
                {
                    output.WriteStyledLine("  Approval required", ThemeRole.Warning);
                }

                break;
            case "action_decision":
                RenderDecision(payload);
                break;
            case "interjection_steered":
            case "interjection_stopped":
            case "interjection_noted":
            case "interjection_answer":
                foreach (var line in markdown.Render(message, options.Width, 2))
                {
                    // Each rendered line loses its two-space indent and is put behind the branch
                    // marker instead.
                    output.WriteLine(theme.BranchMarker + " " + line.TrimStart());
                }

                break;
            case "task_failed":
                RenderFailure(message);
                break;
            case "clarification_required":
                Status(message, ThemeRole.Warning);
                break;
            default:
                // The catch-all row is shown only in verbose mode and only for a named event.
                // Events carrying a check object are left out because the check rows below already
                // show them.
                if (options.Verbose
                    && !string.IsNullOrWhiteSpace(eventName)
                    && !HasObject(payload, "commandExecution")
                    && !HasObject(payload, "verificationResult"))
                {
                    // The clip budget subtracts the leading marker and the event name from the
                    // console width.
                    output.WriteStyledLine("  · " + eventName + ": " + Clip(OneLine(message), 4 + eventName.Length), ThemeRole.Muted);
                }

                break;
        }

        // These checks are rendered after the event-specific output, whatever the event name. When
        // both objects are present, both rows print.
        if (HasObject(payload, "commandExecution"))
        {
            RenderCheck(payload.GetProperty("commandExecution"), "command");
        }

        if (HasObject(payload, "verificationResult"))
        {
            RenderCheck(payload.GetProperty("verificationResult"), "verification");
        }
    }

    public void RenderEnd(RunCompletion completion)
    {
        // A message recognized as an answer envelope is replaced by its markdown form; any other
        // message is kept as given.
        var answer = AnswerEnvelope.ToMarkdown(completion.Message);
        if (answer is not null)
        {
            completion = completion with { Message = answer };
        }

        // Only exit code 1 sends the summary to the error surface; other non-zero codes still use
        // the output surface.
        var destination = completion.ExitCode == 1 ? error : output;
        if (options.Quiet)
        {
            foreach (var line in markdown.Render(completion.Message, options.Width, 0))
            {
                destination.WriteLine(line);
            }

            return;
        }

        var changes = completion.FileChanges ?? Array.Empty<FileChange>();
        if (changes.Count > 0)
        {
            // The change table always goes to output, even when the summary goes to the error
            // surface.
            WriteBox(output, theme.Style("Changes", ThemeRole.Emphasis), ThemeRole.Muted, ChangeRows(changes));
        }

        // A structured outcome replaces the generic heading. Findings are added only when the
        // outcome was not applied, and the return keeps the fallback heading from printing as
        // well.
        if (completion.Outcome.HasValue && completion.Outcome.Value.ValueKind == JsonValueKind.Object)
        {
            var outcome = completion.Outcome.Value;
            RenderOutcome(destination, outcome, completion);
            if (!OutcomeLabels.Applied(outcome))
            {
                RenderFindings(completion);
            }

            RenderNoticed(completion);
            RenderOptions(completion);
            RenderUsage(completion);
            return;
        }

        string heading;
        ThemeRole role;
        // Checked in order, so exit code 0 wins over any status. Cancellation and clarification
        // are told apart by status, and everything else counts as a failure.
        if (completion.ExitCode == 0)
        {
            heading = theme.SuccessMarker + " Done" + ChangedFilesText(completion.ChangedFiles.Count);
            role = ThemeRole.Success;
        }
        else if (completion.Status == "cancelled")
        {
            heading = theme.FailureMarker + " Cancelled";
            role = ThemeRole.Failure;
        }
        else if (completion.Status == "clarification_required")
        {
            heading = "! Clarification required";
            role = ThemeRole.Warning;
        }
        else
        {
            heading = theme.FailureMarker + " Failed";
            role = ThemeRole.Failure;
        }

        // Success titles use the stronger success role; the other headings keep their own role.
        var title = theme.Style(heading, role == ThemeRole.Success ? ThemeRole.SuccessStrong : role);
        // With no message, only the title prints, without a box around it.
        if (string.IsNullOrWhiteSpace(completion.Message))
        {
            destination.WriteLine();
            destination.WriteLine(title);
        }
        else
        {
            WriteBox(destination, title, role, SummaryBody(completion.Message));
        }

        // On this path findings are always shown when present, unlike the outcome path, which
        // shows them only for outcomes that were not applied.
        RenderFindings(completion);
        RenderNoticed(completion);
        RenderOptions(completion);
        RenderUsage(completion);
    }

    /// <summary>
    /// Builds a follow-up box from an array of options. Entries that are not objects or lack a
    /// string "label" are skipped. {"label":"Add tests","description":"cover parser"} becomes "-
    /// Add tests - cover parser", wrapped to the box's inner width.
    /// </summary>
    private void RenderOptions(RunCompletion completion)
    {
        if (!completion.Options.HasValue || completion.Options.Value.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var lines = new List<string>();
        foreach (var option in completion.Options.Value.EnumerateArray())
        {
            if (option.ValueKind != JsonValueKind.Object
                || !option.TryGetProperty("label", out var label)
                || label.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var description = option.TryGetProperty("description", out var described) && described.ValueKind == JsonValueKind.String
                ? described.GetString()
                : null;
            var text = string.IsNullOrWhiteSpace(description)
                ? "- " + label.GetString()
                : "- " + label.GetString() + " - " + description;
            lines.AddRange(Wrap(text, Box.InnerWidth(BoxWidth)));
        }

        // With no usable option the box, including its closing hint line, is not drawn.
        if (lines.Count == 0)
        {
            return;
        }

        lines.Add(string.Empty);
        lines.Add("To go ahead, ask for it in this conversation.");
        WriteBox(output, theme.Style("Next, if you want", ThemeRole.Emphasis), ThemeRole.Muted, lines);
    }

    private void RenderFindings(RunCompletion completion)
    {
        if (!completion.Findings.HasValue || completion.Findings.Value.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var inner = Box.InnerWidth(BoxWidth);
        // Non-empty finding lines are wrapped to the inner width; empty ones stay as single blank
        // separator rows.
        var lines = OutcomeLabels.Findings(completion.Findings.Value)
            .SelectMany(line => line.Length != 0 ? Wrap(line, inner) : new[] { string.Empty })
            .ToList();
        if (lines.Count > 0)
        {
            WriteBox(output, theme.Style("What the investigation found", ThemeRole.Emphasis), ThemeRole.Muted, lines);
        }
    }

    /// <summary>
    /// Lists noticed issues as a numbered list. The headline is "impact" when present, otherwise
    /// "concern". A muted detail line joins "where", the concern (only when impact took the
    /// headline) and "whyNotInThisFix" with " · ".
    /// </summary>
    private void RenderNoticed(RunCompletion completion)
    {
        if (!completion.Noticed.HasValue
            || completion.Noticed.Value.ValueKind != JsonValueKind.Array
            || completion.Noticed.Value.GetArrayLength() == 0)
        {
            return;
        }

        var inner = Box.InnerWidth(BoxWidth);
        var lines = new List<string>();
        var number = 0;
        foreach (var noticed in completion.Noticed.Value.EnumerateArray())
        {
            var concern = String(noticed, "concern");
            if (string.IsNullOrWhiteSpace(concern))
            {
                // Entries without a concern are dropped before numbering, so the numbers stay
                // consecutive.
                continue;
            }

            var impact = String(noticed, "impact");
            var where = String(noticed, "where");
            var whyNot = String(noticed, "whyNotInThisFix");
            if (lines.Count > 0)
            {
                lines.Add(string.Empty);
            }

            // Continuation lines are indented by the prefix length: three spaces under "1. " and
            // four under "10. ". Wrapping uses the width left after the prefix.
            var prefix = $"{++number}. ";
            var wrapped = Wrap(string.IsNullOrWhiteSpace(impact) ? concern : impact, inner - prefix.Length);
            lines.Add(prefix + wrapped[0]);
            lines.AddRange(wrapped.Skip(1).Select(line => new string(' ', prefix.Length) + line));

            var details = string.Join(
                " · ",
                new[] { where, string.IsNullOrWhiteSpace(impact) ? null : concern, whyNot }
                    .Where(part => !string.IsNullOrWhiteSpace(part)));
            if (details.Length > 0)
            {
                lines.AddRange(Wrap(details, inner - prefix.Length)
                    .Select(line => new string(' ', prefix.Length) + theme.Style(line, ThemeRole.Muted)));
            }
        }

        if (lines.Count > 0)
        {
            WriteBox(output, theme.Style("Noticed, not changed", ThemeRole.Emphasis), ThemeRole.Muted, lines);
        }
    }

    /// <summary>
    /// The box counts as failed when the run status is "failed", in any case, or when the outcome
    /// itself reports failure. The changed-file count joins the title only for applied outcomes.
    /// </summary>
    private void RenderOutcome(ConsoleSurface destination, JsonElement outcome, RunCompletion completion)
    {
        var failed = string.Equals(completion.Status, "failed", StringComparison.OrdinalIgnoreCase) || OutcomeLabels.Failed(outcome);
        var border = failed ? ThemeRole.Failure : ThemeRole.Success;
        var marker = failed ? theme.FailureMarker : theme.SuccessMarker;
        var changed = OutcomeLabels.Applied(outcome) ? ChangedFilesText(completion.ChangedFiles.Count) : string.Empty;
        var title = theme.Style(marker + " " + OutcomeLabels.Heading(outcome) + changed, failed ? ThemeRole.Failure : ThemeRole.SuccessStrong);
        var inner = Box.InnerWidth(BoxWidth);
        var lines = new List<string>();

        foreach (var (text, checkFailed) in OutcomeLabels.Checks(outcome))
        {
            var checkMarker = theme.Style(
                checkFailed ? theme.FailureMarker : theme.SuccessMarker,
                checkFailed ? ThemeRole.Failure : ThemeRole.Muted);
            // Checks wrap two columns narrower, so their continuation lines sit under the text
            // instead of under the marker.
            var wrapped = Wrap(text, inner - 2);
            lines.Add(checkMarker + " " + wrapped[0]);
            lines.AddRange(wrapped.Skip(1).Select(line => "  " + line));
        }

        foreach (var (label, value) in OutcomeLabels.Facts(outcome))
        {
            var wrapped = Wrap(label + ": " + value, inner);
            // The first wrapped line starts with the label and its colon. Slicing past
            // label.Length + 1 characters keeps the rest, and the label is added back styled:
            // "Root cause: null key" becomes styled "Root cause:" plus " null key".
            lines.Add(theme.Style(label + ":", ThemeRole.Muted) + wrapped[0][(label.Length + 1)..]);
            lines.AddRange(wrapped.Skip(1));
        }

        // The summary follows the checks and facts, with a blank line between them when both are
        // present.
        if (!string.IsNullOrWhiteSpace(completion.Message))
        {
            if (lines.Count > 0)
            {
                lines.Add(string.Empty);
            }

            lines.AddRange(SummaryBody(completion.Message));
        }

        if (lines.Count == 0)
        {
            destination.WriteLine();
            destination.WriteLine(title);
        }
        else
        {
            WriteBox(destination, title, border, lines);
        }

        // Change previews print below the box as plain indented lines. Without current text the
        // replacement is labelled as content, which is read as new content rather than an edit.
        foreach (var (changeTitle, current, replacement) in OutcomeLabels.Changes(outcome))
        {
            destination.WriteLine();
            destination.WriteLine(theme.Style(changeTitle, ThemeRole.Emphasis));
            if (current is not null)
            {
                destination.WriteLine(theme.Style("Now:", ThemeRole.Muted));
                foreach (var line in current.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
                {
                    destination.WriteLine("  " + line);
                }
            }

            destination.WriteLine(theme.Style(current is null ? "Content:" : "Change to:", ThemeRole.Muted));
            foreach (var line in replacement.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
            {
                destination.WriteLine("  " + line);
            }
        }
    }

    /// <summary>
    /// Each existing line is wrapped on its own after line endings are normalized, so explicit line
    /// breaks in the text are kept.
    /// </summary>
    private static IReadOnlyList<string> Wrap(string text, int width)
        => text.ReplaceLineEndings("\n")
            .Split('\n')
            .SelectMany(paragraph => WrapLine(paragraph, width))
            .ToArray();

    /// <summary>
    /// Greedy word wrap that collapses runs of spaces. A word longer than the width stays whole on
    /// its own line. Empty or all-space text still yields one empty line, so callers can index [0].
    /// At width 10, "alpha beta gamma" gives "alpha beta" (5+1+4 = 10, which fits) and "gamma".
    /// </summary>
    private static IReadOnlyList<string> WrapLine(string text, int width)
    {
        var lines = new List<string>();
        var current = new StringBuilder();
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // The non-empty test keeps an overlong first word on the current line instead of
            // emitting an empty line before it.
            if (current.Length > 0 && current.Length + 1 + word.Length > width)
            {
                lines.Add(current.ToString());
                current.Clear();
            }

            if (current.Length > 0)
            {
                current.Append(' ');
            }

            current.Append(word);
        }

        lines.Add(current.ToString());
        return lines;
    }

    private void RenderUsage(RunCompletion completion)
    {
        var separator = " " + theme.BoxVertical + " ";
        var calls = completion.Usage.Calls;
        // Task ids longer than eight characters are cut to their first eight.
        var taskId = completion.TaskId.Length > 8 ? completion.TaskId[..8] : completion.TaskId;
        output.WriteLine();
        // For example, 75 seconds, 3 calls, 12345 input and 678 output tokens render as "1m 15s",
        // "3 model calls" and "12,345 in · 678 out", joined by the separator and followed by the
        // shortened task id.
        output.WriteStyledLine(
            $" {FormatDuration(completion.Duration)}{separator}{Number(calls)} model call{(calls == 1 ? string.Empty : "s")}{separator}{Number(completion.Usage.InputTokens)} in · {Number(completion.Usage.OutputTokens)} out{separator}task {taskId}",
            ThemeRole.Muted);

        if (options.Verbose
            && completion.Usage.PhaseWallTime.HasValue
            && completion.Usage.PhaseWallTime.Value.ValueKind == JsonValueKind.Object)
        {
            var phases = completion.Usage.PhaseWallTime.Value;
            // Phases appear in this fixed order, each read from "<phase>Ms", with absent phases
            // shown as unavailable.
            var parts = new[] { "model", "build", "install", "tests", "proof", "idle" }
                .Select(phase => PhaseTime(phases, phase));
            output.WriteStyledLine(" Phases: " + string.Join(separator, parts), ThemeRole.Muted);
        }

        if (options.Verbose
            && completion.Usage.SubInvestigations.HasValue
            && completion.Usage.SubInvestigations.Value.ValueKind == JsonValueKind.Object)
        {
            var children = completion.Usage.SubInvestigations.Value;
            // Sub-investigation counts use ChildCount, so a missing field prints as 0 rather than
            // as unavailable.
            output.WriteStyledLine(
                $" Sub-investigations: {ChildCount(children, "completed")}/{ChildCount(children, "started")} completed{separator}{ChildCount(children, "calls")} calls{separator}{ChildCount(children, "inputTokens")} in · {ChildCount(children, "outputTokens")} out{separator}{ChildCount(children, "chargedTokens")}/{ChildCount(children, "tokenLimit")} budget tokens",
                ThemeRole.Muted);
        }

        if (options.Verbose
            && completion.Usage.ProofMetrics.HasValue
            && completion.Usage.ProofMetrics.Value.ValueKind == JsonValueKind.Object)
        {
            var proofs = completion.Usage.ProofMetrics.Value;
            // Proof counts use ProofCount, so a missing field prints as "unavailable" instead of
            // 0.
            output.WriteStyledLine(
                $" Proofs: {ProofCount(proofs, "total")} total{separator}{ProofCount(proofs, "holds")} holds{separator}{ProofCount(proofs, "refuted")} refuted{separator}{ProofCount(proofs, "couldNotRun")} unavailable{separator}{ProofCount(proofs, "promoted")} retained",
                ThemeRole.Muted);
            output.WriteStyledLine(
                $" Claims settled: execution {ProofCount(proofs, "claimsSettledByExecution")}{separator}reading {ProofCount(proofs, "claimsSettledByReading")}",
                ThemeRole.Muted);
        }
    }

    /// <summary>
    /// Converts a millisecond field to seconds with three decimals, e.g. modelMs 1500 gives "model
    /// 1.500s". When the property is absent, the phase is shown as unavailable.
    /// </summary>
    private static string PhaseTime(JsonElement phases, string phase)
    {
        if (!phases.TryGetProperty(phase + "Ms", out var value) || !value.TryGetDouble(out var milliseconds))
        {
            return phase + " unavailable";
        }

        return phase + " " + (milliseconds / 1000d).ToString("0.000", CultureInfo.InvariantCulture) + "s";
    }

    /// <summary>
    /// Returns 0 when the field is absent, not a number or outside Int32 range, so a missing count
    /// reads the same as a real zero.
    /// </summary>
    private static int ChildCount(JsonElement children, string name)
    {
        if (!children.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out var count))
        {
            return 0;
        }

        return count;
    }

    private static string ProofCount(JsonElement proofs, string name)
    {
        if (!proofs.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out var count))
        {
            return "unavailable";
        }

        return count.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 0 gives an empty string, 1 gives " · 1 file changed", 3 gives " · 3 files changed".
    /// </summary>
    private static string ChangedFilesText(int count)
        => count != 0
            ? $" · {count} file{(count == 1 ? string.Empty : "s")} changed"
            : string.Empty;

    /// <summary>
    /// Splits the message into paragraphs separated by blank rows. A paragraph that opens with a
    /// short bold label gets a note badge, and its body is wrapped beside the badge, indented by
    /// the badge width plus one. Other paragraphs are plain markdown.
    /// </summary>
    private IReadOnlyList<string> SummaryBody(string message)
    {
        var inner = Box.InnerWidth(BoxWidth);
        var lines = new List<string>();
        foreach (var paragraph in Paragraphs(message))
        {
            if (lines.Count > 0)
            {
                lines.Add(string.Empty);
            }

            var (label, body) = LeadingBoldLabel(paragraph);
            if (label is null)
            {
                lines.AddRange(markdown.Render(paragraph, inner, 0));
                continue;
            }

            var indent = Theme.BadgeWidth(label) + 1;
            var rendered = markdown.Render(body, inner - indent, 0);
            lines.Add(theme.Badge(label, BadgeKind.Note) + " " + (rendered.Count > 0 ? rendered[0] : string.Empty));
            lines.AddRange(rendered.Skip(1).Select(line => new string(' ', indent) + line));
        }

        return lines;
    }

    /// <summary>
    /// One row per file, plus a totals row when there is more than one file. Columns align on the
    /// longest plain path and the widest added count. For "a.cs" +3 and "src/b.cs" +10, the label
    /// width is 8 and the added width is 3.
    /// </summary>
    private IReadOnlyList<string> ChangeRows(IReadOnlyList<FileChange> changes)
    {
        var rows = changes
            .Select(change => (Label: change.Path, Added: change.Added, Removed: change.Removed, Path: (string?)change.Path))
            .ToList();
        // The caller draws the table only when there are changes, which keeps the Max calls below
        // from running on an empty list.
        if (changes.Count > 1)
        {
            rows.Add(($"{changes.Count} files", changes.Sum(change => change.Added), changes.Sum(change => change.Removed), null));
        }

        // Widths come from the plain path text, not the linked form, so padding follows what
        // actually takes columns.
        var labelWidth = rows.Max(row => row.Label.Length);
        var addedWidth = rows.Max(row => row.Added.ToString(CultureInfo.InvariantCulture).Length) + 1;
        return rows.Select(row =>
        {
            // The totals row has a null path and is never linked.
            var label = row.Path is not null && workspace is not null
                ? theme.Link(row.Label, Path.GetFullPath(Path.Combine(workspace, row.Path)))
                : row.Label;
            var added = "+" + row.Added.ToString(CultureInfo.InvariantCulture);
            return label
                + new string(' ', labelWidth - row.Label.Length + 2)
                + theme.Style(added, ThemeRole.Added)
                + new string(' ', addedWidth - added.Length + 2)
                + theme.Style(theme.Minus + row.Removed.ToString(CultureInfo.InvariantCulture), ThemeRole.Removed);
        }).ToArray();
    }

    private void Status(string message, ThemeRole role)
    {
        var line = OneLine(message);
        // Compared in one-line form, so messages differing only in whitespace or line breaks count
        // as the same status.
        if (string.IsNullOrWhiteSpace(line) || string.Equals(lastStatus, line, StringComparison.Ordinal))
        {
            return;
        }

        // Recorded before rendering, so a status that renders to nothing still blocks an identical
        // repeat.
        lastStatus = line;
        var (label, body) = LeadingBoldLabel(message);
        var paragraphs = Paragraphs(message);
        // A labelled message with several paragraphs becomes a section box; anything else prints
        // as a single marked line.
        if (label is not null && paragraphs.Count > 1)
        {
            SectionBox(label, paragraphs, role);
            return;
        }

        var badge = label is null
            ? string.Empty
            : theme.Badge(label, role == ThemeRole.Cause ? BadgeKind.Cause : BadgeKind.Phase) + " ";
        // The markdown width shrinks by the badge width plus one, so wrapped lines fit beside the
        // badge.
        var rendered = markdown.Render(body, options.Width - (label is null ? 0 : Theme.BadgeWidth(label) + 1), 2);
        if (rendered.Count == 0 && label is null)
        {
            return;
        }

        output.WriteLine();
        output.Write(theme.Style(theme.PhaseMarker + " ", role));
        output.WriteLine(badge + (rendered.Count > 0 ? rendered[0].TrimStart() : string.Empty));
        foreach (var rest in rendered.Skip(1))
        {
            output.WriteLine(rest);
        }
    }

    /// <summary>
    /// The first paragraph's body, with its label removed, becomes the intro. Later labelled
    /// paragraphs form a two-column table padded to the longest label: with labels "Cause" and
    /// "Fix", the width is 5 and "Fix" is padded to five characters. Unlabelled paragraphs span the
    /// full width.
    /// </summary>
    private void SectionBox(string label, IReadOnlyList<string> paragraphs, ThemeRole role)
    {
        var inner = Box.InnerWidth(BoxWidth);
        var lines = new List<string>(markdown.Render(LeadingBoldLabel(paragraphs[0]).Body, inner, 0));
        var sections = paragraphs.Skip(1).Select(LeadingBoldLabel).ToArray();
        var labelWidth = sections
            .Where(section => section.Label is not null)
            .Select(section => section.Label!.Length)
            .DefaultIfEmpty(0)
            .Max();

        foreach (var (sectionLabel, sectionBody) in sections)
        {
            lines.Add(string.Empty);
            if (sectionLabel is null)
            {
                lines.AddRange(markdown.Render(sectionBody, inner, 0));
                continue;
            }

            var rendered = markdown.Render(sectionBody, inner - labelWidth - 2, 0);
            for (var index = 0; index < rendered.Count; index++)
            {
                lines.Add((index == 0
                    ? theme.Style(sectionLabel.PadRight(labelWidth), ThemeRole.Emphasis)
                    : new string(' ', labelWidth)) + "  " + rendered[index]);
            }
        }

        WriteBox(
            output,
            theme.Badge(label, role == ThemeRole.Cause ? BadgeKind.Cause : BadgeKind.Phase),
            role == ThemeRole.Cause ? ThemeRole.CauseBorder : ThemeRole.PhaseBorder,
            lines);
    }

    private void Plan(string content)
    {
        var (label, body) = LeadingBoldLabel(content);
        // Stored before drawing, so later applying_change narration contained in the plan is not
        // printed again.
        planText = OneLine(RemoveMarkers(body));
        WriteBox(output, theme.Badge(label ?? "Plan", BadgeKind.Phase), ThemeRole.PlanBorder, markdown.Render(body, Box.InnerWidth(BoxWidth), 0));
    }

    private void WriteBox(ConsoleSurface destination, string title, ThemeRole border, IReadOnlyList<string> body)
    {
        // Every box is preceded by one blank line.
        destination.WriteLine();
        foreach (var line in Box.Render(theme, title, border, body, BoxWidth))
        {
            destination.WriteLine(line);
        }
    }

    private void Narration(string message, bool muted = false)
    {
        var line = OneLine(message);
        if (string.IsNullOrWhiteSpace(line) || recentNarration.Contains(line, StringComparer.Ordinal))
        {
            return;
        }

        // Keeps at most five entries, dropping the oldest, so a line can appear again once five
        // newer distinct lines have been shown.
        recentNarration.Enqueue(line);
        while (recentNarration.Count > 5)
        {
            recentNarration.Dequeue();
        }

        foreach (var rendered in markdown.Render(message, options.Width, 2))
        {
            if (muted)
            {
                output.WriteStyledLine(rendered, ThemeRole.Muted);
            }
            else
            {
                output.WriteLine(rendered);
            }
        }
    }

    private void RenderTool(JsonElement payload)
    {
        // Falls back to the action remembered from the latest approval event when the tool event
        // carries none.
        var action = Object(payload, "actionRequest") ?? Object(payload, "action") ?? lastAction;
        var tool = action.HasValue ? String(action.Value, "tool") : null;
        IReadOnlyList<string> targets = action.HasValue ? Strings(action.Value, "targets") : Array.Empty<string>();

        string label;
        BadgeKind kind;
        if (tool is not null && ToolNames.TryGetValue(tool, out var known))
        {
            (label, kind) = known;
        }
        else
        {
            label = tool ?? "Tool";
            kind = BadgeKind.Other;
        }

        // Several targets are joined with commas; with none, the row reads "working set". The
        // result is clipped to leave room for the badge.
        var detail = Clip(targets.Count > 0 ? string.Join(", ", targets) : "working set", 4 + Theme.BadgeWidth(label));
        // Only a single target of an inspect or change tool is linked, and only when the workspace
        // is known. Search targets are excluded because they are not paths.
        if (targets.Count == 1
            && workspace is not null
            && (kind == BadgeKind.Inspect || kind == BadgeKind.Change)
            && tool is not ("search" or "search_files"))
        {
            detail = theme.Link(detail, Path.GetFullPath(Path.Combine(workspace, targets[0])));
        }

        var row = label + "|" + detail;
        // Only outside verbose mode are consecutive identical rows collapsed; verbose shows every
        // row.
        repeatedRow = !options.Verbose && string.Equals(row, lastRow, StringComparison.Ordinal);
        lastRow = row;
        if (repeatedRow)
        {
            return;
        }

        output.WriteLine("  " + theme.Badge(label, kind) + "  " + detail);
    }

    private void RenderToolResult(string message)
    {
        // The result of a hidden repeated row is hidden as well.
        if (repeatedRow)
        {
            return;
        }

        var lines = message.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // Shows one line normally, or up to 20 in verbose mode. A 25-line result in verbose mode
        // shows 20 lines and then "5 more lines".
        var shown = options.Verbose ? Math.Min(20, lines.Length) : Math.Min(1, lines.Length);
        for (var index = 0; index < shown; index++)
        {
            // The clip budget accounts for the indent, the marker and the spacing before the text.
            output.WriteStyledLine("    " + theme.ResultMarker + "  " + Clip(lines[index].Trim(), 7), ThemeRole.Muted);
        }

        if (options.Verbose && lines.Length > shown)
        {
            output.WriteStyledLine($"       {theme.Ellipsis} {lines.Length - shown} more lines", ThemeRole.Muted);
        }
    }

    private void RenderDecision(JsonElement payload)
    {
        var decision = Object(payload, "actionDecision") ?? Object(payload, "decision");
        var value = decision.HasValue ? String(decision.Value, "decision") : null;
        // A denial whose source is "Cancelled" prints a cancellation note in every non-quiet mode.
        if (value == "deny" && decision.HasValue && String(decision.Value, "source") == "Cancelled")
        {
            output.WriteStyledLine("    " + theme.ResultMarker + "  cancelled, it did not run", ThemeRole.Muted);
            return;
        }

        // Other denials always print; approvals print only in verbose mode. A missing decision
        // value is treated as an approval.
        if (value != "deny" && !options.Verbose)
        {
            return;
        }

        output.WriteStyledLine(
            value == "deny" ? theme.FailureMarker + " denied" : theme.SuccessMarker + " approved",
            value == "deny" ? ThemeRole.Failure : ThemeRole.Success);
    }

    private void RenderFailure(string message)
    {
        var lines = markdown.Render(message, options.Width, 2);
        if (lines.Count == 0)
        {
            return;
        }

        // The failure marker and the first line share one line on the error surface; the remaining
        // lines keep their indent.
        error.Write(theme.Style(theme.FailureMarker + " ", ThemeRole.Failure));
        error.WriteLine(lines[0].TrimStart());
        foreach (var line in lines.Skip(1))
        {
            error.WriteLine(line);
        }
    }

    private void RenderCheck(JsonElement check, string fallback)
    {
        // The label is taken from "label", then "command", then the caller's fallback word.
        var label = String(check, "label") ?? String(check, "command") ?? fallback;
        // "succeeded" is read first, then "success". A check with neither flag renders as failed.
        var succeeded = Boolean(check, "succeeded") ?? Boolean(check, "success") ?? false;
        output.WriteStyledLine(
            "  " + (succeeded ? theme.SuccessMarker : theme.FailureMarker) + " " + Clip(OneLine(label), 4),
            succeeded ? ThemeRole.Success : ThemeRole.Failure);
        // In verbose mode a failed check adds the first line of its output or message.
        if (!succeeded && options.Verbose)
        {
            var detail = String(check, "output") ?? String(check, "message");
            if (!string.IsNullOrWhiteSpace(detail))
            {
                output.WriteStyledLine("    " + Clip(FirstLine(detail), 4), ThemeRole.Muted);
            }
        }
    }

    /// <summary>
    /// "**Root cause:** the key is null" gives ("Root cause", "the key is null"). The label is
    /// rejected if it is empty, longer than 30 characters or spans lines, and the untouched message
    /// is then returned. A colon outside the bold, as in "**Fix**: text", is also stripped.
    /// </summary>
    private static (string? Label, string Body) LeadingBoldLabel(string message)
    {
        var trimmed = message.TrimStart();
        if (!trimmed.StartsWith("**", StringComparison.Ordinal))
        {
            return (null, message);
        }

        var end = trimmed.IndexOf("**", 2, StringComparison.Ordinal);
        if (end < 0)
        {
            return (null, message);
        }

        var label = trimmed.Substring(2, end - 2).Trim().TrimEnd(':').Trim();
        if (label.Length is > 30 or 0 || label.Contains('\n'))
        {
            return (null, message);
        }

        return (label, trimmed[(end + 2)..].TrimStart().TrimStart(':').TrimStart());
    }

    /// <summary>
    /// Lines holding only spaces or tabs count as paragraph breaks. An empty message gives an empty
    /// list.
    /// </summary>
    private static IReadOnlyList<string> Paragraphs(string message)
        => Regex.Split(message.Replace("\r\n", "\n").Trim(), "\n[ \t]*\n")
            .Where(paragraph => !string.IsNullOrWhiteSpace(paragraph))
            .ToArray();

    private static string RemoveMarkers(string value)
        => value.Replace("**", string.Empty).Replace("`", string.Empty);

    private static ThemeRole PhaseRole(JsonElement payload)
    {
        // Uses the first string present among "currentStep", "step" and "taskStatus", lowercased.
        // Three diagnosis-type steps map to the cause role; everything else maps to the phase
        // role.
        var step = (String(payload, "currentStep") ?? String(payload, "step") ?? String(payload, "taskStatus") ?? string.Empty)
            .ToLowerInvariant();
        return step is "root_cause" or "diagnosis" or "planning_changes" ? ThemeRole.Cause : ThemeRole.Phase;
    }

    private string Clip(string value, int prefixWidth)
    {
        // At least 10 columns are always kept. With width 80 and prefix 4, 76 are available, and
        // longer text is cut to 76 minus the ellipsis length before the ellipsis is added.
        var available = Math.Max(10, options.Width - prefixWidth);
        return value.Length > available
            ? value[..Math.Max(1, available - theme.Ellipsis.Length)] + theme.Ellipsis
            : value;
    }

    /// <summary>
    /// Group separators use the invariant culture, so 12345 prints as "12,345" on every machine.
    /// </summary>
    private static string Number(int value)
        => value.ToString("N0", CultureInfo.InvariantCulture);

    private static string OneLine(string value)
        => string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private static string FirstLine(string value)
        => value.Replace("\r\n", "\n").Split('\n')[0].Trim();

    private static string FormatDuration(TimeSpan duration)
        => duration.TotalMinutes >= 1d
            ? $"{(int)duration.TotalMinutes}m {duration.Seconds:00}s"
            : $"{Math.Max(0, (int)duration.TotalSeconds)}s";

    /// <summary>
    /// Returns null when the property is absent or is not a JSON string.
    /// </summary>
    private static string? String(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static JsonElement? Object(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object
            ? value
            : null;

    private static bool HasObject(JsonElement parent, string name)
        => Object(parent, name).HasValue;

    /// <summary>
    /// Only JSON true and false count; a string "true" yields null.
    /// </summary>
    private static bool? Boolean(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    private static IReadOnlyList<string> Strings(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        // Items that are not strings are dropped, not converted.
        return value.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString()!)
            .ToArray();
    }
}
