using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Persistence;

namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// What a conversation already did, read out of its own history, so a later turn can
/// remember the tool work of earlier turns.
/// </summary>
public static class ConversationToolWork
{
    /// <summary>The role a work line is rendered under, in place of a user or assistant turn.</summary>
    public const string Role = "tool";

    public enum WorkKind
    {
        Read,
        Edit,
        Command,
        /// <summary>Tool activity that names no file and runs no command. Counted, not listed.</summary>
        Other,
        Proposed,
        Outcome,
    }

    /// <param name="Target">Deduplication identity - a path per <see cref="WorkKind.Read"/> and <see cref="WorkKind.Edit"/>.</param>
    /// <param name="Applied">Outcomes only. <c>null</c> when nothing was recorded about whether the change was applied.</param>
    public sealed record WorkItem(WorkKind Kind, string Target, string Full, bool? Applied = null);

    /// <summary>For a turn still inside its own budget: everything, in full.</summary>
    public static string Join(IEnumerable<WorkItem> work) => string.Join("\n\n", work.Select(item => item.Full));

    /// <summary>
    /// For a turn that has overflowed: the same memory of the work with every contents
    /// section left out. Files, proposals, commands and other tools are listed by name;
    /// outcomes always come whole.
    /// </summary>
    public static string Compact(IEnumerable<WorkItem> work)
    {
        // Materialised once, since each section below and the outcome pass enumerate the work
        // again.
        var items = work.ToArray();
        var sections = new List<string> { "Earlier work, contents left out to fit (read again if needed):" };

        // Lists each distinct target once, in first-seen order, under a title. A kind with no
        // items adds no heading at all.
        void Section(string title, WorkKind kind)
        {
            // Duplicates are matched by ordinal comparison, so two paths that differ only in case
            // are both listed.
            string[] targets = items.Where(item => item.Kind == kind).Select(item => item.Target).Distinct(StringComparer.Ordinal).ToArray();
            if (targets.Length > 0)
            {
                sections.Add(title + ":\n" + string.Join("\n", targets.Select(target => "- " + target)));
            }
        }

        // The section order is fixed here and does not follow the order of the work. Every section
        // is joined by a single newline, and the outcomes come after all the name lists.
        Section("Files read", WorkKind.Read);
        Section("Files edited", WorkKind.Edit);
        Section("Changes proposed, NOT written", WorkKind.Proposed);
        Section("Commands ran", WorkKind.Command);
        Section("Other tools", WorkKind.Other);

        // Whole, in order, after the names.
        sections.AddRange(items.Where(item => item.Kind == WorkKind.Outcome).Select(item => item.Full));

        return string.Join("\n", sections);
    }

    /// <summary>
    /// The outcome of a task, or <c>null</c> when the entry is not an outcome or does not
    /// record whether the change was applied.
    /// </summary>
    public static WorkItem DescribeOutcome(ConversationEntry entry)
    {
        // A payload that is missing or is not a JSON object gives null, the same as an entry of
        // another kind.
        if (entry.Kind != ConversationEntryKind.TaskOutcome || entry.Payload is not { ValueKind: JsonValueKind.Object } payload)
        {
            return null;
        }

        // A row that settles no fact about the workspace is not an outcome.
        if (Property(payload, "applied") is not { ValueKind: JsonValueKind.True or JsonValueKind.False } applied)
        {
            return null;
        }

        // Entries in the files array that are not strings are dropped. A missing files array, or
        // one that is not an array, gives an empty list.
        string[] files = Property(payload, "files") is { ValueKind: JsonValueKind.Array } listed
            ? listed.EnumerateArray().Where(f => f.ValueKind == JsonValueKind.String).Select(f => f.GetString()).ToArray()
            : [];

        // The detail is tried before the reason. Text treats blank strings as absent, so a blank
        // detail falls through to the reason.
        if (applied.ValueKind == JsonValueKind.False)
        {
            // The turn's own note on why it ended without applying anything rides along.
            return NotAppliedOutcome(files, Text(payload, "notAppliedDetail") ?? Text(payload, "notAppliedReason"));
        }

        var sentence = files.Length == 0
            ? "Outcome: the change was applied."
            : "Outcome: the change was applied to " + string.Join(", ", files) + ".";

        return new WorkItem(WorkKind.Outcome, "outcome", sentence, Applied: true);
    }

    /// <summary>
    /// The not-applied sentence, with the reason appended when one was recorded.
    /// </summary>
    public static WorkItem NotAppliedOutcome(IReadOnlyList<string> files, string why)
    {
        // With no files the sentence says no file was written. Otherwise it names every file, for
        // example "a.cs, b.cs were not written".
        string subject = files.Count == 0
            ? "the change was NOT applied - no file was written"
            : "the change was NOT applied - " + string.Join(", ", files) + " were not written";
        // The reason is trimmed and appended after "Why:". A blank reason leaves the sentence
        // unchanged.
        string sentence = string.IsNullOrWhiteSpace(why) ? "Outcome: " + subject + "." : "Outcome: " + subject + ". Why: " + why.Trim();
        return new WorkItem(WorkKind.Outcome, "outcome", sentence, Applied: false);
    }

    /// <summary>
    /// When any outcome says the change was not applied, every edit in the sequence is
    /// re-labelled as a proposal that was not written. Otherwise the sequence is returned as is.
    /// </summary>
    public static IReadOnlyList<WorkItem> Settle(IReadOnlyList<WorkItem> work)
    {
        // A single not-applied outcome is enough to re-label every edit in the list, including
        // edits that come before it. An outcome with null Applied does not count.
        if (!work.Any(item => item.Kind == WorkKind.Outcome && item.Applied == false))
        {
            return work;
        }

        // Target is kept, so a re-labelled edit still deduplicates by its path.
        return work.Select(item => item.Kind == WorkKind.Edit
            ? item with { Kind = WorkKind.Proposed, Full = "proposed, NOT written: " + WithoutVerb(item.Full) }
            : item).ToArray();
    }

    /// <summary>The edit body minus its verb prefix on the first line - the caller re-frames it.</summary>
    private static string WithoutVerb(string full)
    {
        // Only a ": " on the first line counts as the verb separator. For example, "edit: a.cs (+3
        // -1)\nout" becomes "a.cs (+3 -1)\nout". Text without such a separator is returned whole.
        int firstLine = full.IndexOf('\n');
        int separator = full.IndexOf(": ", StringComparison.Ordinal);
        return separator < 0 || (firstLine >= 0 && separator >= firstLine) ? full : full[(separator + 2)..];
    }

    /// <summary>
    /// One work line for an entry, or <c>null</c> when it recorded nothing to remember.
    /// </summary>
    public static WorkItem Describe(ConversationEntry entry)
    {
        if (entry.Payload is not { ValueKind: JsonValueKind.Object } payload)
        {
            return null;
        }

        // The checks run in this order, so a payload that carries a systemStep is never read as
        // tool activity or as narration.
        if (Property(payload, "systemStep") is { ValueKind: JsonValueKind.Object } systemStep)
        {
            return DescribeDocumentStep(systemStep);
        }

        // Either marker sends the payload to DescribeTool.
        if (Text(payload, "type") == "tool_activity" || Text(payload, "eventName") == "read_only_investigation")
        {
            return DescribeTool(payload);
        }

        if (Property(payload, "narration") is { ValueKind: JsonValueKind.Object } narration
            && Text(narration, "eventType") is { } eventType
            && EditEvents.Contains(eventType))
        {
            return DescribeEdit(narration);
        }

        // Narration without an edit event is no evidence a file was ever changed.
        return null;
    }

    /// <summary>
    /// Event names are matched exactly and with case.
    /// </summary>
    private static readonly HashSet<string> EditEvents = new(StringComparer.Ordinal)
    {
        "applying_change", "editing_files", "creating_files",
    };

    // Every tool that runs a command: such a line is recorded as a command, not a file op.
    private static readonly HashSet<string> CommandTools = new(StringComparer.Ordinal)
    {
        "powershell_command", "start_background_command", "read_background_output",
        "wait_for_background_output", "stop_background_command",
    };

    private static WorkItem DescribeTool(JsonElement payload)
    {
        // statusEvent may be absent. Property and Text then return null instead of failing.
        JsonElement? statusEvent = Property(payload, "statusEvent");
        string tool = Property(statusEvent, "metadata") is { ValueKind: JsonValueKind.Object } metadata ? Text(metadata, "toolName") : null;
        string relatedFile = Text(statusEvent, "relatedFilePath");
        // Only statusEvent's relatedFilePath makes a Read. A path that comes only from the files
        // array gives Other.
        string file = relatedFile;
        if (file == null && Property(payload, "files") is { ValueKind: JsonValueKind.Array } files)
        {
            file = string.Join(", ", files.EnumerateArray().Where(f => f.ValueKind == JsonValueKind.String).Select(f => f.GetString()));
        }

        // When there is no file, the status message stands in as the subject.
        string subject = string.IsNullOrWhiteSpace(file) ? Text(statusEvent, "message") : file;
        if (tool == null && subject == null)
        {
            return null;
        }

        // When the subject is null, the trim removes the dangling ": ". For example,
        // "powershell_command: " becomes "powershell_command".
        var full = ((tool ?? ConversationToolWork.Role) + ": " + subject).TrimEnd(':', ' ');
        // The result too, so the reader knows how the tool call ended.
        string result = Text(payload, "message");
        // A command tool outranks a related file, so a command line is never counted as a read.
        WorkKind kind = tool != null && CommandTools.Contains(tool) ? WorkKind.Command : relatedFile != null ? WorkKind.Read : WorkKind.Other;

        // An Other item is deduplicated by its whole line, and anything else by its subject.
        string target = kind == WorkKind.Other ? full : subject ?? full;
        return new WorkItem(kind, target, string.IsNullOrWhiteSpace(result) ? full : $"{full}\n{result.Trim()}");
    }

    // The per-file counts come from `changedFiles` when it names this file; otherwise the
    // narration's own added count is used.
    private static WorkItem DescribeEdit(JsonElement narration)
    {
        string file = Text(narration, "relatedFile");
        if (string.IsNullOrWhiteSpace(file))
        {
            return null;
        }

        int added = 0, removed = 0;
        {
            // Paths are compared without case. When more than one row matches, the last one wins.
            if (Property(narration, "changedFiles") is { ValueKind: JsonValueKind.Array } changed)
            {
                foreach (JsonElement row in changed.EnumerateArray())
                {
                    if (string.Equals(Text(row, "path"), file, StringComparison.OrdinalIgnoreCase))
                    {
                        added = Number(row, "linesAdded") ?? 0;
                        removed = Number(row, "linesRemoved") ?? 0;
                    }
                }
            }
        }

        // Fallback for narrations without the per-file breakdown.
        if (added == 0 && removed == 0)
        {
            // Only the added count has a fallback. Removed stays 0 here, which includes the case
            // where a matching row recorded 0 and 0.
            added = Number(narration, "linesAdded") ?? 0;
        }

        string terminal = Text(narration, "terminalOutput");
        var full = $"edit: {file} (+{added} -{removed})";
        return new WorkItem(WorkKind.Edit, file, string.IsNullOrWhiteSpace(terminal) ? full : $"{full}\n{terminal.Trim()}");
    }

    /// <summary>
    /// A finished document step: edit_file for a document edit, write_file otherwise, with
    /// its added and removed line counts and its diff when one was recorded.
    /// </summary>
    private static WorkItem DescribeDocumentStep(JsonElement step)
    {
        string file = Text(step, "file");
        // Only steps whose outcome is "done" are remembered. Failed or pending steps give null.
        if (string.IsNullOrWhiteSpace(file) || Text(step, "outcome") != "done")
        {
            return null;
        }

        string verb = Text(step, "kind") == "documentEdit" ? "edit_file" : "write_file";
        // A missing count, or one that is not an Int32, shows as 0. For example, "write_file: a.md
        // (+0 -0)".
        var full = $"{verb}: {file} (+{Number(step, "linesAdded") ?? 0} -{Number(step, "linesRemoved") ?? 0})";
        string diff = Text(step, "diff");

        return new WorkItem(WorkKind.Edit, file, string.IsNullOrWhiteSpace(diff) ? full : full + "\n" + diff.Trim());
    }

    /// <summary>
    /// Names are matched without case, and the first match wins. A value that is null or not an
    /// object gives null.
    /// </summary>
    private static JsonElement? Property(JsonElement? value, string name)
    {
        if (value is not { ValueKind: JsonValueKind.Object } element)
        {
            return null;
        }

        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Strings that are empty or only whitespace are treated as absent.
    /// </summary>
    private static string Text(JsonElement? value, string name)
        => Property(value, name) is { ValueKind: JsonValueKind.String } property && !string.IsNullOrWhiteSpace(property.GetString()) ? property.GetString() : null;

    /// <summary>
    /// A fractional number, or one outside the Int32 range, gives null instead of throwing.
    /// </summary>
    private static int? Number(JsonElement? value, string name)
        => Property(value, name) is { ValueKind: JsonValueKind.Number } property && property.TryGetInt32(out int number) ? number : null;
}
