namespace GarneTo.Api.Contracts.Models;

using System.Text.Json.Serialization;

/// <summary>
/// A task-level account of what actually happened on a run: which files were
/// edited, which target was verified clean, whether the edit survived.
/// </summary>
/// <remarks>
/// <para>
/// The rest of the artifacts describe events — model exchanges, verification
/// probes, patch journals. None states the outcome as one statement, and the
/// user's first question after a run is always about the outcome.
/// </para>
/// <para>
/// <b>Invariant: this record is derived, never authored</b> — exactly like
/// resumability, which is a projection of other state and so stays impossible
/// to forget to write. Every field is computed from evidence already recorded
/// (the patch journal, the index sidecars, the bounded verify steps). Adding a
/// producer of this record is a regression by definition; do not give it a
/// constructor that stores anything.
/// </para>
/// </remarks>
public sealed record AgentRunOutcome
{
    /// <summary>True when the run wrote changes into the workspace.</summary>
    public required bool Applied { get; init; }

    /// <summary>
    /// True for a non-apply remediation (<c>SDAI_REPAIR_PLAN_ONLY</c>): the
    /// recommendation was read-only evidence; the work this run reports on is
    /// a LATER apply pass's. The narrative already says "Evidence status
    /// only"; this flag lets consumers gather that run's evidence under a
    /// correct name instead of filing a successful read-only pass as a
    /// declined one.
    /// </summary>
    public bool EvidenceOnly { get; init; }

    /// <summary>Workspace-relative files the work touched (edited or declined).</summary>
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The number of operations the model PLANNED against a file that could
    /// not be safely applied — the closest thing to an honest "checks
    /// passed" count when the apply was declined before any pre-check ran.
    /// Null when the decline happened mid-checks (the per-check results say
    /// what failed) or in the common all-applied/guardrailed cases.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PlannedOperations { get; init; }

    /// <summary>
    /// Every targeted per-file verification step that actually ran as part
    /// of this task. Empty when no step matched any file the work touched —
    /// the common case for non-.NET edits, where no per-file check exists —
    /// not a claim that verification passed. Repository-wide or
    /// multi-project commands (which would have been a heavier build, not
    /// this task's evidence) never appear here at all.
    /// </summary>
    public IReadOnlyList<AgentOutcomeCheck> Checks { get; init; } = Array.Empty<AgentOutcomeCheck>();

    /// <summary>
    /// Supporting facts proven along the way — things the mechanism already
    /// verified that are worth surfacing as evidence, without being checks of
    /// the work itself.
    /// </summary>
    public IReadOnlyList<ProofStep> Proofs { get; init; } = Array.Empty<ProofStep>();

    /// <summary>File of the test added this task; null when none was added.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TestAdded { get; init; }

    /// <summary>
    /// Why the apply was declined — the bit of internal vocabulary this
    /// record exists to stop the narrative from re-introducing. The stop
    /// reason is only set when the decline happened mid-checks; a pre-check
    /// failure (content drift) leaves it null, because there is none.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NotAppliedReason { get; init; }

    /// <summary>
    /// Detail for legacy declined checks and for mid-check declines. New
    /// planned-operations declines leave this null; the journaled changes were
    /// stopped before any source edit and proof must not synthesize a
    /// project-specific blocker from an operation-safety result.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NotAppliedDetail { get; init; }

    /// <summary>
    /// File of the test this task added that was then deliberately removed
    /// again — set only when the run ALSO applied real changes (see
    /// <see cref="TestAdded"/>), where a `SkippedMissingOperation` declined
    /// one already-existing member without touching the rest of the
    /// proposal, and the member-level pre-check rollback this task added
    /// removed the stranded test file rather than leaving it for the rest
    /// of the batch to stand on. Explains a file the model's own explanation
    /// still describes (a real risk for a run that also touched source) but
    /// that is absent from the workspace afterward. Null on every other
    /// path, including the common decline case (declined wholesale, nothing
    /// applied), where no such test was ever added in the first place.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OwnTestRemoved { get; init; }

    /// <summary>
    /// True when the workspace was restored after a post-apply verification
    /// step or edit-validator failed — the run changed files and then proved
    /// them wrong, and the failed edit was UNDONE rather than left in place.
    /// </summary>
    public bool ChangeUndone { get; init; }

    /// <summary>
    /// True when a validation/verification tool itself could not be launched —
    /// a mechanism fault, not evidence that the edit is wrong. No edit was made,
    /// so nothing was rolled back; the operator must repair the environment and
    /// retry before the change can be judged.
    /// </summary>
    public bool ValidationBlocked { get; init; }

    /// <summary>
    /// Planner-requested changes the user removed before this scoped submission.
    /// These are not proposed side work; workflow-owned evidence/probe writes are
    /// not part of this list.
    /// </summary>
    public IReadOnlyList<string> LeftAlone { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A real unified diff of the proposed-but-NOT-applied change, present only
    /// when the run actually proposed real edits to files that existed
    /// (<see cref="Core.Agent.PatchApplicator.PatchProposalService.BuildProposalDiff"/>)
    /// and the apply outcome was never consulted — a resolved diff the model
    /// wrote, or one the deterministic constructor backstops authored from its
    /// patch-journal operations. Absent otherwise: a
    /// COMPLETED edit is recoverable from the diff panel the caller already
    /// opened, and a pure-creation decline has no position to diff against, so
    /// only a mis-anchored edit — where every check passed and only the file
    /// ended up unchanged — needs its whole-file fallback carried here.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UnappliedDiff { get; init; }

    /// <summary>
    /// The individual proposed edits (StartLine/EndLine/Before/After, workspace
    /// relative) behind <see cref="UnappliedDiff"/> — present under exactly the
    /// same conditions — so a caller can locate where a mis-anchored edit was
    /// meant to go without parsing unified-diff text.
    /// </summary>
    public IReadOnlyList<UnappliedChange> UnappliedChanges { get; init; } = Array.Empty<UnappliedChange>();
}

/// <summary>
/// One proposed anchored edit carried as the structured counterpart of
/// <see cref="AgentRunOutcome.UnappliedDiff"/>, so a caller whose patch didn't
/// apply can find the position (and the exact text the model meant to write
/// there) without parsing a unified diff.
/// </summary>
public sealed record UnappliedChange
{
    /// <summary>Workspace-relative path of the file the edit targeted.</summary>
    public required string File { get; init; }
    /// <summary>
    /// First line of the anchored range in the target file; null when the edit has no position to
    /// anchor to, as with a pure file creation. Because the WhenWritingNull ignore used on the
    /// outcome record is absent here, a null StartLine is still written to JSON as an explicit null
    /// rather than omitted.
    /// </summary>
    public int? StartLine { get; init; }
    /// <summary>
    /// Last line of the anchored range, paired with StartLine; null whenever StartLine is null. A
    /// caller should read the two together instead of assuming a one-line edit when only StartLine
    /// is set.
    /// </summary>
    public int? EndLine { get; init; }
    /// <summary>
    /// The exact text the model expected to find at the anchor; null for a new file, where nothing
    /// existed before. Comparing it with the file's current content is how a caller can see why an
    /// edit was mis-anchored.
    /// </summary>
    public string? Before { get; init; }
    /// <summary>
    /// The text the model meant to write at the anchor. Required on every change, including a
    /// deletion-like edit, so a consumer can rely on it always being present, though it may be
    /// empty.
    /// </summary>
    public required string After { get; init; }
    /// <summary>
    /// True when the edit creates the file rather than changing one that existed; such an entry is
    /// expected to carry no Before and no line range.
    /// </summary>
    public bool NewFile { get; init; }
}

/// <summary>
/// A targeted verification step that ran and involved something this task
/// touched — see <see cref="AgentRunOutcome.Checks"/>.
/// </summary>
public sealed record AgentOutcomeCheck
{
    /// <summary>"build", "test", or "validation" — a fixed vocabulary a caller keys on.</summary>
    public required string Kind { get; init; }

    /// <summary>"Passed" or "Failed" — verbatim from <c>VerifyStepResult.Resolve</c>, never a guessed alternative.</summary>
    public required string Result { get; init; }

    /// <summary>
    /// The file this check was ABOUT — the targeted source file a build or
    /// validation step covered, or the specific test selected (see
    /// <see cref="TestVerificationPlanner.DeriveFromWorkspace"/> — a test in
    /// the same directory as the change still sweeps that whole directory,
    /// around a dozen tests, not a single named identity) for
    /// a test step; empty (omitted from the record) for a project-level build
    /// step that names no single file.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Subject { get; init; }

    /// <summary>
    /// Why the check passed OR failed, read from the same
    /// <c>VerifyStepResult</c> that decides it — never inferred after the
    /// fact. Null for a check that passed cleanly: there is no preceding
    /// verification (the targeted-build fast path, by design) to account for
    /// at all, which is itself a distinct, legitimate meaning null preserves.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Detail { get; init; }
}
