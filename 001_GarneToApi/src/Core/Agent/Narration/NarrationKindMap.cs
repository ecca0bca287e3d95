using System.Collections.Generic;
using System.Linq;

namespace GarneTo.Api.Core.Agent.Narration;

/// <summary>
/// Maps a free-form iteration event type to a bounded <see cref="NarrationKind"/>.
///
/// Every event is stamped with a kind at creation (see AgentNarrationFactory), so
/// consumers read kind directly and never re-derive it. This is the single central
/// table — an event type it does not recognise falls back to
/// <see cref="NarrationKind.Progress"/>.
/// </summary>
public static class NarrationKindMap
{
    // -- plan: a numbered plan the agent produced up front ---------------------
    // Checked first so 'plan' can never be shadowed by another kind.
    private static readonly HashSet<string> PlanTypes = Build(
        "plan");

    // -- decision: a real fork between alternatives ----------------------------
    private static readonly HashSet<string> DecisionTypes = Build(
        "decision");

    // -- correction: a repair / course-correction after a failed check --------
    private static readonly HashSet<string> CorrectionTypes = Build(
        "repair", "correction", "self_correction", "course_correction");

    // -- verification: a check passed/failed or ran ---------------------------
    private static readonly HashSet<string> VerificationTypes = Build(
        "verifying", "verify", "verification", "verified",
        "ui_verification", "build_verified");

    // -- completion: the task finished ----------------------------------------
    private static readonly HashSet<string> CompletionTypes = Build(
        "completion", "completed", "build_complete", "done", "summary", "final_summary");

    /// <summary>Classify a free-form event type into a bounded kind. Unknown → Progress.</summary>
    public static NarrationKind Classify(string? eventType)
    {
        // Null, blank and separator-only inputs normalise to empty and count as progress.
        var normalized = Normalize(eventType);
        if (normalized.Length == 0)
        {
            return NarrationKind.Progress;
        }

        // Sets are checked in this order, so a key added to two sets takes the earlier kind; plan
        // comes first so it cannot be shadowed.
        if (PlanTypes.Contains(normalized)) return NarrationKind.Plan;
        if (DecisionTypes.Contains(normalized)) return NarrationKind.Decision;
        if (CorrectionTypes.Contains(normalized)) return NarrationKind.Correction;
        if (VerificationTypes.Contains(normalized)) return NarrationKind.Verification;
        if (CompletionTypes.Contains(normalized)) return NarrationKind.Completion;

        // Tool execution, status, diagnostic, phase_note and anything unrecognised
        // is live progress.
        return NarrationKind.Progress;
    }

    /// <summary>Wire value of a kind.</summary>
    public static string ToWire(NarrationKind kind)
    {
        // The fallback arm keeps an unknown enum value on the wire as "progress" instead of
        // throwing.
        return kind switch
        {
            NarrationKind.Plan => "plan",
            NarrationKind.Progress => "progress",
            NarrationKind.Decision => "decision",
            NarrationKind.Correction => "correction",
            NarrationKind.Verification => "verification",
            NarrationKind.Completion => "completion",
            _ => "progress",
        };
    }

    /// <summary>Convenience: classify an event type and return its wire value in one step.</summary>
    public static string WireFor(string? eventType) => ToWire(Classify(eventType));

    /// <summary>
    /// Keys are normalised when the set is built, so table entries may use any case or separator
    /// style and still match normalised lookups.
    /// </summary>
    private static HashSet<string> Build(params string[] keys)
    {
        return new HashSet<string>(keys.Select(Normalize), StringComparer.Ordinal);
    }

    /// <summary>
    /// Normalises an event type so casing and separator style do not matter:
    /// "tool_execution", "tool-execution", "ToolExecution" and "tool execution"
    /// all compare equal. Mirrors AgentNarrationFactory.NormalizeKey.
    /// </summary>
    private static string Normalize(string? value)
    {
        // Removing the separators before lower-casing makes "ToolExecution", "tool_execution" and
        // "tool execution" all become "toolexecution".
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value
                .Replace("_", string.Empty, StringComparison.Ordinal)
                .Replace("-", string.Empty, StringComparison.Ordinal)
                .Replace(" ", string.Empty, StringComparison.Ordinal)
                .Trim()
                .ToLowerInvariant();
    }
}
