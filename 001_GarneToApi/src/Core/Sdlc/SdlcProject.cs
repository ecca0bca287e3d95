using System.Text.Json.Serialization;

namespace GarneTo.Api.Core.Sdlc;

/// <summary>
/// A project delivered through the lifecycle: work is staged, evidenced against
/// acceptance criteria, and pushed into the connected repository branch at every approval.
/// </summary>
public sealed class SdlcProject
{
    public string Name { get; set; } = string.Empty;

    public string Slug { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>Hosted-cloud project id, when the project is mirrored in the cloud database.</summary>
    public Guid? CloudProjectId { get; set; }

    /// <summary>
    /// The person accountable for the effort — the delivery manager.
    /// </summary>
    public string Manager { get; set; } = string.Empty;

    /// <summary>Target delivery, in the delivery time zone.</summary>
    public DateTimeOffset Delivery { get; set; }

    /// <summary>
    /// List order matters: the project pace uses the last finished stage in this order.
    /// </summary>
    public List<SdlcStage> Stages { get; set; } = new();

    public SdlcRepository? Repository { get; set; }

    /// <summary>
    /// Not serialized, so it does not persist with the project.
    /// </summary>
    [JsonIgnore]
    internal List<string> PendingHistory { get; } = [];

    /// <summary>Outstanding questions.</summary>
    public List<SdlcPendingNotification> PendingNotifications { get; set; } = new();

    /// <summary>Ids of notifications the customer has acknowledged, retained for idempotent delivery.</summary>
    public List<string> AcknowledgedNotifications { get; set; } = new();

    public bool Archived { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// Starts at 1 for a new project.
    /// </summary>
    public int Version { get; set; } = 1;
}

/// <summary>One lifecycle stage of a project and everything known about it.</summary>
public sealed class SdlcStage
{
    /// <summary>
    /// Pace results are keyed by this value.
    /// </summary>
    public string Key { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public SdlcStageKind Kind { get; set; }

    /// <summary>Target finish date, in the project's delivery time zone.</summary>
    public DateOnly PlannedFinish { get; set; }

    /// <summary>Who approves this stage (free text — no auth system to bind to yet).</summary>
    public string? Owner { get; set; }

    /// <summary>
    /// The approver as a user. Optional: without it the display name in
    /// <see cref="Owner"/> stands alone.
    /// </summary>
    public Guid? OwnerUserId { get; set; }

    /// <summary>
    /// Plain counter; the shown code neither reads nor raises it.
    /// </summary>
    public int ApprovalRevision { get; set; }

    /// <summary>Free-text approver names.</summary>
    public List<string> Approvers { get; set; } = new();

    /// <summary>The approver group as user ids.</summary>
    public List<Guid> ApproverUserIds { get; set; } = [];

    public bool RunsWithPrevious { get; set; }

    public SdlcCustomStage? Custom { get; set; }

    /// <summary>Relative path of the stage document in the evidence folder.</summary>
    public string? Document { get; set; }

    public List<SdlcCriterion> Acceptance { get; set; } = new();

    /// <summary>
    /// NotStarted reports a distinct pace kind only while the stage is unfinished and not yet due.
    /// </summary>
    public SdlcStageStatus Status { get; set; }

    public DateTimeOffset? StartedAt { get; set; }

    /// <summary>
    /// Once set, the stage's pace is judged from this against its due time, not from the current
    /// time.
    /// </summary>
    public DateTimeOffset? FinishedAt { get; set; }

    public List<SdlcSignOff> SignOffs { get; set; } = new();

    // ----- evidence

    public DateTimeOffset? LastRunAt { get; set; }

    public string? LastTaskId { get; set; }

    public SdlcTestRunSummary? LatestTestRun { get; set; }

    /// <summary>Free-text build/deploy/migration evidence.</summary>
    public string? BuildEvidence { get; set; }

    public List<string> ChangedFiles { get; set; } = new();
}

public sealed class SdlcCriterion
{
    public string Id { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    /// <summary>Optional: how this criterion is verified.</summary>
    public string? Check { get; set; }

    /// <summary>
    /// Approval can still be given with this false; such criteria are listed in the sign-off's
    /// UnmetAtApproval.
    /// </summary>
    public bool Met { get; set; }

    /// <summary>Who judged it met (informational while no auth system can bind it).</summary>
    public string? CheckedBy { get; set; }

    public DateTimeOffset? CheckedAt { get; set; }

    public string? Evidence { get; set; }
}

/// <param name="UnmetAtApproval">Criteria left unmet when this approval was given, with the reason after ": ".</param>
/// <param name="Commit">Short sha of the commit pushed at approval — the reversible, auditable record.</param>
/// <param name="CommitState">committed | dirty | no-repository | commit-failed | redacted | disabled.</param>
public sealed record SdlcSignOff(
    string By,
    DateTimeOffset At,
    string? OverrideReason,
    IReadOnlyList<string> UnmetAtApproval,
    string? Commit = null,
    string? CommitState = null,
    Guid? CloudSignOffId = null,
    Guid? UserId = null);

public sealed class SdlcRepository
{
    /// <summary>Any git remote.</summary>
    public string RemoteUrl { get; set; } = string.Empty;

    public string? Provider { get; set; }

    public string? WorkingBranch { get; set; }

    public string? PullRequestsInto { get; set; }

    /// <summary>
    /// Flag stored as given in the repository request.
    /// </summary>
    public bool BranchPerItem { get; set; }

    public DateTimeOffset? ConnectedAt { get; set; }

    public string? ConnectedBy { get; set; }
}

/// <summary>What the client supplies when connecting the project to its repository.</summary>
public sealed record SdlcRepositoryRequest(
    string RemoteUrl,
    string? WorkingBranch,
    string? PullRequestsInto,
    bool BranchPerItem,
    string? By);

/// <summary>
/// The customer can author their own definition of done for a stage.
/// </summary>
public sealed record SdlcCustomStage(string Does, string DoneWhen, bool NeedsApproval);
