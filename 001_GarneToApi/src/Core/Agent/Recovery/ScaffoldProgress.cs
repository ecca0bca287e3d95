using GarneTo.Api.Core.Agent;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>Where a build-repair came from: which VERIFY finding, during which step. Exposed as a
/// record (init-settable).</summary>
public sealed record ScaffoldRepairOrigin(string File, int? SourceStageNumber, int ObservedAtStageNumber);

/// <summary>
/// One stage of a scaffold run, streamed to the IDE.
/// </summary>
/// <param name="Kind">Rendering hint; never parse <paramref name="Message"/> back.</param>
/// <param name="Message">Narration. Written for the USER.</param>
/// <param name="Path">Optional path — file being created (relative).</param>
public sealed record ScaffoldProgress(
    ScaffoldProgressKind Kind,
    string Message,
    string? Path = null)
{
    /// <summary>
    /// Null when the event is not tied to a numbered step. The Lifecycle factory sets this from its
    /// number argument, which may itself be null.
    /// </summary>
    public int? StepNumber { get; init; }
    /// <summary>
    /// Total number of steps in the run, paired with StepNumber for progress display. None of the
    /// factories here set it, so callers assign it with an initializer.
    /// </summary>
    public int? StepCount { get; init; }
    /// <summary>
    /// Free-form lifecycle state string, set by Lifecycle. Lifecycle events always carry an empty
    /// Message, so consumers should read this field, not the narration.
    /// </summary>
    public string? StepState { get; init; }
    /// <summary>Architecture layer for a generated code step.</summary>
    public ScaffoldStageComponent? StageComponent { get; init; }
    /// <summary>Create a step lifecycle event.</summary>
    public static ScaffoldProgress Lifecycle(int? number, string state) => new(ScaffoldProgressKind.StepLifecycle, string.Empty) { StepNumber = number, StepState = state };
    /// <summary>Optional lines added by a Edit event.</summary>
    public int? LinesAdded { get; init; }
    /// <summary>Optional lines removed by a Edit event.</summary>
    public int? LinesRemoved { get; init; }
    /// <summary>Optional exact file body for UI rendering of created files.</summary>
    public string? Content { get; init; }
    /// <summary>Optional terminal stream captured from a command run.</summary>
    public string? TerminalOutput { get; init; }
    /// <summary>Optional success flag for build/terminal results.</summary>
    public bool? Passed { get; init; }
    /// <summary>Optional rationale for repairs and correction steps.</summary>
    public string? Rationale { get; init; }
    /// <summary>Optional files changed by an edit or repair.</summary>
    public IReadOnlyList<ScaffoldChangedFile>? ChangedFiles { get; init; }
    /// <summary>Structured build-plan preview — drives the assistant Plan/Steps panel.</summary>
    public IReadOnlyList<ScaffoldPlanStep>? PlanSteps { get; init; }
    // What failed, in one clear sentence, when a build/run step breaks. Null when not applicable.
    public string? CorrectionCause { get; init; }
    // What the fixer re-checks after it repairs it (before it counts as resolved). Null when not applicable.
    public string? CorrectionRecheck { get; init; }
    // A real technical fork resolved because the answer is NOT inferable — shown so the user sees the agent chose deliberately rather than guessing. Null unless a genuine ambiguity was resolved.
    public string? DecisionQuestion { get; init; }
        // The chosen answer for a real technical fork. Null unless a genuine ambiguity was resolved.
    public string? DecisionChosen { get; init; }
        // Why the answer is what it is. Null unless a genuine ambiguity was resolved.
    public string? DecisionBecause { get; init; }
    /// <summary>Labels the gate that produced this progress.</summary>
    public string? Component { get; init; }
    /// <summary>A proof outcome — shown next to the build status so the user sees what was proved and what was not proved.</summary>
    public ScaffoldVerificationReport? Verification { get; init; }
    /// <summary>Convenience: build a stage-only progress event.</summary>
    public static ScaffoldProgress Stage(string message) => new(ScaffoldProgressKind.Stage, message);
    /// <summary>Convenience: step-plan event for assistant plan rendering.</summary>
    public static ScaffoldProgress Plan(string title, IReadOnlyList<ScaffoldPlanStep> steps) => new(ScaffoldProgressKind.Plan, title) { PlanSteps = steps };
    /// <summary>Convenience: file-created event.</summary>
    public static ScaffoldProgress File(string message, string path, int? linesAdded = null, string? content = null) => new(ScaffoldProgressKind.File, message, path) { LinesAdded = linesAdded, Content = content };
    /// <summary>Convenience: file-edited event.</summary>
    public static ScaffoldProgress Edit(string message, string path, ScaffoldChangedFile change) => new(ScaffoldProgressKind.Edit, message, path) { LinesAdded = change.LinesAdded, ChangedFiles = new[] { change } };
    /// <summary>Convenience: build event.</summary>
    public static ScaffoldProgress Build(string message) => new(ScaffoldProgressKind.Build, message);
    /// <summary>Convenience: build-status event.</summary>
    public static ScaffoldProgress BuildStatus( string message, string? terminalOutput = null, bool? passed = null, string? component = null) => new(ScaffoldProgressKind.BuildStatus, message) { TerminalOutput = terminalOutput, Passed = passed, Component = component };
    /// <summary>Convenience: terminal event for command-run results.</summary>
    public static ScaffoldProgress Terminal(string status, string commandAndOutput, bool passed) => new(ScaffoldProgressKind.Terminal, status) { TerminalOutput = commandAndOutput, Passed = passed };
    /// <summary>Convenience: verify-event.</summary>
    public static ScaffoldProgress Verify(string message) => new(ScaffoldProgressKind.Verify, message);
    /// <summary>A proof outcome — shown next to the build status so the user sees what was proved and what was not proved.</summary>
    public static ScaffoldProgress Verified(ScaffoldVerificationReport report, string? message = null) => new(ScaffoldProgressKind.Verify, message ?? report.Summarize()) { Verification = report };
    /// <summary>Convenience: repair-event.</summary>
    public static ScaffoldProgress Repair(string message, string rationale, IReadOnlyList<ScaffoldChangedFile> changedFiles, string? cause = null, string? recheck = null, string? component = null) => new(ScaffoldProgressKind.Repair, message) { Rationale = rationale, ChangedFiles = changedFiles, CorrectionCause = cause, CorrectionRecheck = recheck, Component = component, LinesAdded = changedFiles?.Sum(file => file.LinesAdded) ?? 0, LinesRemoved = changedFiles?.Sum(file => file.LinesRemoved) ?? 0 };
    /// <summary>
    /// Surface a real technical fork the agent resolved because the answer is NOT inferable,
    /// so the user can see the agent chose deliberately rather than guessing. Without a reason the
    /// message ends after the chosen answer.
    /// </summary>
    public static ScaffoldProgress Decision(string question, string chosen, string? because = null) =>
        new(ScaffoldProgressKind.Decision, string.IsNullOrWhiteSpace(because) ? $"{question} → {chosen}." : $"{question} → {chosen} because {because}")
        {
            DecisionQuestion = question, DecisionChosen = chosen, DecisionBecause = because,
        };
    /// <summary>Convenience: note-only event.</summary>
    public static ScaffoldProgress Note(string message) => new(ScaffoldProgressKind.Note, message);
    /// <summary>Create a cleanup-specific progress event.</summary>
    public static ScaffoldProgress Cleanup(string message) =>
        new(ScaffoldProgressKind.Cleanup, message);
    /// <summary>
    /// A launched server answered its URL — the Live Preview can render it.
    /// </summary>
    public static ScaffoldProgress PreviewReady(string message) =>
        new(ScaffoldProgressKind.PreviewReady, message);
    /// <summary>
    /// The launched server did NOT answer (crashed at boot, or nothing ever listened) — reported as not passed.
    /// </summary>
    public static ScaffoldProgress PreviewBlocked(string message) =>
        new(ScaffoldProgressKind.PreviewBlocked, message) { Passed = false };
    public static ScaffoldProgress ApiReady(string message) => new(ScaffoldProgressKind.ApiReady, message) { Passed = true };
    /// <summary>The user asked for something the change will ADD that the imported project does not yet have.
    /// Reported as <b>planned work, not a failure</b>.
    /// Distinct from <see cref="ScaffoldProgressKind.PreviewBlocked"/>, which says something is BROKEN.</summary>
    public static ScaffoldProgress FeatureAdded(string message) => new(ScaffoldProgressKind.FeatureAdded, message);
}
/// <summary>One file changed by a repair pass, with its diff stat and optional diff.</summary>
public sealed record ScaffoldChangedFile(string Path, int LinesAdded, int LinesRemoved, string? Diff = null);
