/*
 * Turns the worker's JSON outcome, findings, system steps and final message into short display
 * strings. All reading goes through Text, Bool, Items and Strings. These return null, false or
 * empty whenever the parent is not an object or the property is missing or of another kind, so
 * partial or malformed JSON gives fewer lines instead of exceptions. Heading picks one label by a
 * fixed priority, and the other methods produce ordered lines. SystemStepLabels and AnswerEnvelope
 * reuse Text and Humanize.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelvoRia.Rendering;

/// <summary>
/// Words for the worker's run outcome (applied, checks, facts, unapplied changes) and its
/// investigation findings.
/// </summary>
public static class OutcomeLabels
{
    public static bool Applied(JsonElement outcome) => Bool(outcome, "applied");

    /// <summary>
    /// A run counts as failed if its change was undone, its checks were blocked, or any check
    /// reports "failed". Applied can be true at the same time.
    /// </summary>
    public static bool Failed(JsonElement outcome)
        => Bool(outcome, "changeUndone") || Bool(outcome, "validationBlocked")
            || Items(outcome, "checks").Any(check => Text(check, "result") == "failed");

    public static string Heading(JsonElement outcome)
    {
        // Order sets priority: undone beats blocked checks, then evidence-only, then applied. Only
        // when none of these holds does notAppliedReason choose the wording, and a missing or
        // unknown reason gives plain "Not applied".
        if (Bool(outcome, "changeUndone")) return "Change undone";
        if (Bool(outcome, "validationBlocked")) return "Checks could not run";
        if (Bool(outcome, "evidenceOnly")) return "Evidence only";
        if (Applied(outcome)) return "Changes applied";
        return Text(outcome, "notAppliedReason") switch
        {
            "answerOnly" => "Answered",
            "unverified" => "Not applied: the change could not be verified",
            "outsideTestsScope" => "Not applied: outside what the tests cover",
            "noTestFramework" => "Not applied: no test framework",
            "testSetupDeclined" => "Not applied: test setup declined",
            "testInstallFailed" => "Not applied: test install failed",
            _ => "Not applied"
        };
    }

    public static IEnumerable<(string Text, bool Failed)> Checks(JsonElement outcome)
    {
        foreach (var check in Items(outcome, "checks"))
        {
            var result = Text(check, "result");
            // Example: kind "appStart" with result "notRun" gives "app start not run". A missing
            // kind falls back to "check" and a missing result to "unknown".
            var text = Humanize(Text(check, "kind") ?? "check") + " " + Humanize(result ?? "unknown");
            if (Text(check, "subject") is { } subject) text += " (" + subject + ")";
            if (Text(check, "detail") is { } detail) text += ": " + detail;
            // The text always begins with the kind word, so text[0] exists. Capitalizing it gives,
            // for example, "App start not run (api): timeout".
            yield return (char.ToUpperInvariant(text[0]) + text[1..], result == "failed");
        }
    }

    public static IEnumerable<(string Label, string Value)> Facts(JsonElement outcome)
    {
        // Empty lists and blank strings are skipped, so a fact appears only when it has content;
        // the order of these checks is the display order.
        if (Strings(outcome, "files") is { Length: > 0 } files) yield return ("Files", string.Join(", ", files));
        if (Text(outcome, "testAdded") is { } added) yield return ("Test added", added);
        if (Text(outcome, "ownTestRemoved") is { } removed) yield return ("Test removed", removed);
        if (Strings(outcome, "leftAlone") is { Length: > 0 } left) yield return ("Left alone", string.Join(", ", left));
        if (Text(outcome, "notAppliedDetail") is { } detail) yield return ("Why", detail);
    }

    /// <summary>
    /// The proposed edits that were not applied, each with the text it meant to replace (null for
    /// a new file) and its replacement.
    /// </summary>
    public static IEnumerable<(string Title, string? Current, string Replacement)> Changes(JsonElement outcome)
    {
        foreach (var change in Items(outcome, "unappliedChanges"))
        {
            var file = Text(change, "file") ?? "unknown file";
            var title = Bool(change, "newFile") ? "New file " + file
                : change.TryGetProperty("startLine", out var start) && start.ValueKind == JsonValueKind.Number
                    ? $"{file}, lines {start.GetInt32()}-{(change.TryGetProperty("endLine", out var end) && end.ValueKind == JsonValueKind.Number ? end.GetInt32() : start.GetInt32())}"
                    : file;
            // A missing or blank "after" becomes an empty replacement. A blank "before" becomes
            // null, just as for a new file.
            yield return (title, Text(change, "before"), Text(change, "after") ?? string.Empty);
        }
    }

    /// <summary>
    /// Hypotheses with whether they held, the candidate plan and why the investigation stopped; an
    /// empty string separates the parts.
    /// </summary>
    public static IEnumerable<string> Findings(JsonElement findings)
    {
        // Unlike the other methods, this one builds the whole list before returning it.
        var lines = new List<string>();
        foreach (var hypothesis in Items(findings, "hypotheses"))
            if (Text(hypothesis, "statement") is { } statement)
                lines.Add((Bool(hypothesis, "supported") ? "Supported: " : "Ruled out: ") + statement);
        foreach (var (label, name) in new[] { ("Plan", "candidatePlan"), ("Stopped because", "stoppedBecause") })
        {
            if (Text(findings, name) is not { } value) continue;
            // The blank separator is added only after earlier lines, so output never starts with
            // an empty line. For example, one hypothesis and a plan give three lines: the
            // hypothesis, an empty line, then the plan.
            if (lines.Count > 0) lines.Add(string.Empty);
            lines.Add(label + ": " + value);
        }
        return lines;
    }

    /// <summary>
    /// "appStart" gives "app start", "notRun" gives "not run".
    /// </summary>
    internal static string Humanize(string value) => Regex.Replace(value, "(?<=[a-z])([A-Z])", " $1").ToLowerInvariant();

    /// <summary>
    /// Blank or whitespace-only strings count as absent, which lets callers fall back with ??.
    /// </summary>
    internal static string? Text(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;

    /// <summary>
    /// Only JSON true counts; JSON false, the string "true" and a missing property all give false.
    /// </summary>
    private static bool Bool(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Array entries that are not objects are skipped, so callers can read properties without
    /// checking the kind.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object)
            : [];

    /// <summary>
    /// Non-string entries are filtered out first, so GetString never returns null here.
    /// </summary>
    private static string[] Strings(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).ToArray()
            : [];
}

/// <summary>
/// One line for a worker system step: what it did, and how it ended.
/// </summary>
public static class SystemStepLabels
{
    public static string Label(JsonElement step)
    {
        // A step is named by its subject, or else by its humanized kind, and a step with no
        // outcome yet reads "running". Example: kind "buildProject", outcome "failed", detail
        // "exit 1" gives "build project - failed: exit 1".
        var subject = OutcomeLabels.Text(step, "subject") ?? OutcomeLabels.Humanize(OutcomeLabels.Text(step, "kind") ?? "step");
        var label = subject + " - " + OutcomeLabels.Humanize(OutcomeLabels.Text(step, "outcome") ?? "running");
        return OutcomeLabels.Text(step, "detail") is { } detail ? label + ": " + detail : label;
    }

    /// <summary>
    /// Compares the raw outcome value, not the humanized one.
    /// </summary>
    public static bool Failed(JsonElement step) => OutcomeLabels.Text(step, "outcome") == "failed";
}

/// <summary>
/// A final message may be the model's answer envelope, {"answer": "markdown", "claims": [...]};
/// its answer is what the user reads.
/// </summary>
public static class AnswerEnvelope
{
    public static string? ToMarkdown(string message)
    {
        var trimmed = message.Trim();
        // Only text starting with "{" after trimming is tried as JSON; anything else is treated as
        // plain markdown and gives null.
        if (!trimmed.StartsWith('{')) return null;
        try
        {
            using var document = JsonDocument.Parse(trimmed);
            // Parsed JSON with no non-blank "answer" string, or JSON whose root is not an object,
            // also gives null through Text.
            return OutcomeLabels.Text(document.RootElement, "answer");
        }
        catch (JsonException)
        {
            // Text that starts like JSON but does not parse is treated as not being an envelope.
            return null;
        }
    }
}
