using System.ComponentModel.DataAnnotations;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Immutable description of a workspace; every member defaults to a usable value, so a record built
/// with no initializers is valid and equals Empty.
/// </summary>
public sealed record WorkspaceMetadata
{
    public string DisplayName { get; init; } = "workspace";

    /// <summary>
    /// Relative root "." means tool paths resolve against the process's current directory unless a
    /// caller supplies a root.
    /// </summary>
    public string ToolPathRoot { get; init; } = ".";

    public string RepoStructureSummary { get; init; } = string.Empty;

    public IReadOnlyList<string> ImportantDirectories { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> LanguageFrameworkInfo { get; init; } = Array.Empty<string>();

    public bool HasIndexedSymbols { get; init; }

    /// <summary>
    /// Shared default instance. Records compare by value, so any freshly constructed default also
    /// equals this one, except that the two list properties compare by reference.
    /// </summary>
    public static readonly WorkspaceMetadata Empty = new();
}

/// <summary>
/// One finding from investigating the source, tied to the investigation that produced it.
/// </summary>
public sealed record InvestigationEvidence
{
    /// <summary>
    /// Unlike File and Finding, this has no default, so it is null unless the creator sets it.
    /// </summary>
    public string SourceInvestigationId { get; init; }

    public string File { get; init; } = string.Empty;

    public string Finding { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to 0 when unset; no range is enforced here.
    /// </summary>
    public double Confidence { get; init; }

    /// <summary>
    /// No default; null when the creator gives no category.
    /// </summary>
    public string Category { get; init; }

    /// <summary>
    /// Null when the finding is not pinned to a line range. Nothing here keeps StartLine at or
    /// below EndLine, or requires both to be set together.
    /// </summary>
    public int? StartLine { get; init; }

    public int? EndLine { get; init; }

    /// <summary>
    /// Defaults to false, so evidence counts as unverified unless a creator marks it otherwise.
    /// </summary>
    public bool IsVerified { get; init; }

    /// <summary>
    /// No default; null unless the creator supplies a note.
    /// </summary>
    public string VerificationNote { get; init; }
}

/// <summary>
/// One command the agent was asked to run, and what actually happened when it did — including the possibility
/// that it was refused, in which case <see cref="Ran"/> is false and there is no exit code to speak of.
/// </summary>
public sealed record ExecutionObservation
{
    /// <summary>Stable identifier of this observation.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>Position in the session's execution order, starting at 0.</summary>
    public int CallIndex { get; init; }

    /// <summary>
    /// The plan step that requested the run. Empty for a run not tied to a named plan step.
    /// </summary>
    public string StepId { get; init; } = string.Empty;

    /// <summary>The name of the tool that was bound to execute, or would have been.</summary>
    public string Tool { get; init; } = string.Empty;

    /// <summary>The command as the model proposed it.</summary>
    public string Command { get; init; } = string.Empty;

    /// <summary>Working directory the command would have run in, workspace-rooted.</summary>
    public string WorkingDirectory { get; init; } = string.Empty;

    /// <summary>
    /// False when the command never executed. In that case nothing about the command's behavior is — or
    /// should be — claimed.
    /// </summary>
    public bool Ran { get; init; }

    /// <summary>The process's exit code; null when the command did not run.</summary>
    public int? ExitCode { get; init; }

    /// <summary>
    /// The command's own output, as the worker returned it — what a later claim about what the command *did*
    /// is checked against.
    /// </summary>
    public string CapturedOutput { get; init; } = string.Empty;

    /// <summary>The rationale the agent stated *for running this command*, kept separate from the command text
    /// itself. Empty if no rationale was given.</summary>
    public string StatedRationale { get; init; } = string.Empty;

    /// <summary>When the observation was recorded — ordering between two otherwise-identical runs by time.</summary>
    public DateTimeOffset ObservedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// How one way of verifying an issue *would* be carried out, as a concrete step list, kept apart from what
/// was observed when it was tried.
/// </summary>
public sealed record ReproductionRecipe
{
    /// <summary>
    /// Ordered steps describing the verification as concretely as the evidence allows. Empty is a *legitimate*
    /// state — a finding can be recorded as understood while no reproduction procedure has been derived, and
    /// <see cref="IsAutomatable"/> distinguishes that from a recipe that exists but cannot run unattended.
    /// </summary>
    public IReadOnlyList<string> Steps { get; init; } = Array.Empty<string>();

    /// <summary>What the recipe expects to observe when it succeeds. Empty while <see cref="Steps"/> is empty — there is
    /// nothing to expect against.</summary>
    public string ExpectedOutcome { get; init; } = string.Empty;

    /// <summary>
    /// What was actually observed when the recipe was tried — populated only by a run that really executed
    /// something, and empty while it has not. An expectation and an observation are different records; collapsing
    /// them would let a stated recipe masquerade as a checked one.
    /// </summary>
    public string ObservedOutcome { get; init; } = string.Empty;

    /// <summary>
    /// False when the recipe requires something a running agent cannot supply on its own — a deployed environment,
    /// a particular config, runtime values the code does not carry.
    /// </summary>
    public bool IsAutomatable { get; init; }

    /// <summary>Whether the recipe was stated by the model or derived by the front end; see <see cref="ReproductionSource"/>.</summary>
    public ReproductionSource Source { get; init; }

    /// <summary>
    /// When the recipe was last observed to run, or null if it never has on this assessment. Nullable deliberately,
    /// so that a missing run is not read downstream as a real timestamp.
    /// </summary>
    public DateTimeOffset? LastObservedAt { get; init; }

    /// <summary>Whether any step was derived at all — the cheap signal a reviewer or grader reads before
    /// opening the list.</summary>
    public bool HasSteps => Steps.Count > 0;
}
