/*
 * Changes SdlcProject stages in place. Each public method first resolves the stage by key through
 * IndexOf, which throws when the key is unknown, then checks the stage's status before changing
 * its status, timestamps, sign-offs or criteria. Start relies on WaitingFor, which looks back
 * across groups of parallel stages to find earlier stages that are not approved. Approve counts
 * sign-offs against approver user ids or approver names. The two date-changing methods add a line
 * to PendingHistory before they overwrite the value.
 */
namespace GarneTo.Api.Core.Sdlc;

/// <summary>
/// Moves stages through NotStarted, InProgress, InReview and Approved, throwing SdlcProjectException
/// for any step taken out of order.
/// </summary>
public static class SdlcStageFlow
{
    public static void Start(SdlcProject project, string key, DateTimeOffset now)
    {
        var index = IndexOf(project, key);
        var stage = project.Stages[index];
        if (stage.Status != SdlcStageStatus.NotStarted)
        {
            throw new SdlcProjectException($"{stage.Name} has already started.");
        }

        // WaitingFor lists the earlier stages that hold this one back. With two of them the
        // message reads, for example, "Build starts after Design and Poc are approved".
        var waitingFor = WaitingFor(project, index);
        if (waitingFor is { Count: > 0 })
        {
            throw new SdlcProjectException(
                $"{stage.Name} starts after {string.Join(" and ", waitingFor)} {(waitingFor.Count == 1 ? "is" : "are")} approved.");
        }

        stage.Status = SdlcStageStatus.InProgress;
        stage.StartedAt = now;
    }

    public static void CheckCriterion(
        SdlcProject project,
        string key,
        string criterionId,
        bool met,
        string by,
        string? evidence,
        DateTimeOffset now)
    {
        var stage = project.Stages[IndexOf(project, key)];
        // Criteria are matched by exact Id. This method does not check the stage status, so
        // criteria can be checked in any state.
        var criterion = stage.Acceptance.FirstOrDefault(candidate => candidate.Id == criterionId)
            ?? throw new SdlcProjectException($"{stage.Name} has no acceptance criterion {criterionId}.");
        // If a criterion's Met flag or Evidence changes while the stage is in review and already
        // has sign-offs, those sign-offs are voided and the revision is bumped. Checking it again
        // with the same values keeps them.
        if (stage.Status == SdlcStageStatus.InReview && stage.SignOffs.Count > 0 &&
            (criterion.Met != met || criterion.Evidence != evidence))
        {
            stage.SignOffs.Clear();
            stage.ApprovalRevision++;
        }

        criterion.Met = met;
        criterion.CheckedBy = by;
        criterion.CheckedAt = now;
        criterion.Evidence = evidence;
    }

    public static void SubmitForReview(SdlcProject project, string key, DateTimeOffset now)
    {
        var stage = project.Stages[IndexOf(project, key)];
        if (stage.Status != SdlcStageStatus.InProgress)
        {
            throw new SdlcProjectException($"{stage.Name} is not in progress.");
        }

        stage.Status = SdlcStageStatus.InReview;
        // Every submission bumps ApprovalRevision, so each round of review has its own revision.
        stage.ApprovalRevision++;
    }

    public static void RequestChanges(SdlcProject project, string key, string by, DateTimeOffset now)
    {
        var stage = project.Stages[IndexOf(project, key)];
        if (stage.Status != SdlcStageStatus.InReview)
        {
            throw new SdlcProjectException($"{stage.Name} is not waiting for review.");
        }

        stage.Status = SdlcStageStatus.InProgress;
        // Sign-offs are dropped, but the revision is left unchanged here. The next SubmitForReview
        // bumps it.
        stage.SignOffs.Clear();
    }

    public static void Approve(
        SdlcProject project,
        string key,
        string approver,
        DateTimeOffset now,
        string? overrideReason = null,
        Guid? approverUserId = null)
    {
        var stage = project.Stages[IndexOf(project, key)];
        if (stage.Status != SdlcStageStatus.InReview)
        {
            throw new SdlcProjectException($"{stage.Name} is not waiting for review.");
        }

        // When ApproverUserIds is set, only a matching approverUserId passes and names are
        // ignored. Otherwise the name is checked without regard to case. When both lists are
        // empty, anyone may approve.
        if (stage.ApproverUserIds.Count > 0
            ? approverUserId is not { } allowedUser || !stage.ApproverUserIds.Contains(allowedUser)
            : stage.Approvers.Count > 0 && !stage.Approvers.Contains(approver, StringComparer.OrdinalIgnoreCase))
        {
            throw new SdlcProjectException($"{approver} is not an approver of {stage.Name}.");
        }

        // Approval with unmet criteria needs a reason that is not blank. The unmet texts are
        // stored on the sign-off either way.
        var unmet = stage.Acceptance.Where(c => !c.Met).Select(c => c.Text).ToList();
        if (unmet.Count > 0 && string.IsNullOrWhiteSpace(overrideReason))
        {
            throw new SdlcProjectException(
                $"{stage.Name} still has unmet acceptance criteria: {string.Join("; ", unmet)}.");
        }

        // Any earlier sign-off by the same approver is removed first, matched by user id when one
        // is given and by name otherwise. Approving again therefore replaces a sign-off instead of
        // adding a second one.
        stage.SignOffs.RemoveAll(s => approverUserId is null
            ? string.Equals(s.By, approver, StringComparison.OrdinalIgnoreCase)
            : s.UserId == approverUserId);
        stage.SignOffs.Add(new SdlcSignOff(
            approver,
            now,
            string.IsNullOrWhiteSpace(overrideReason) ? null : overrideReason.Trim(),
            unmet,
            UserId: approverUserId));
        // With approvers "architect" and "lead", a sign-off by "architect" leaves the stage
        // InReview, and a later one by "LEAD" completes it. With no approvers listed, the first
        // approval completes the stage.
        var complete = stage.ApproverUserIds.Count > 0
            ? stage.ApproverUserIds.All(id => stage.SignOffs.Any(s => s.UserId == id))
            : stage.Approvers.Count == 0 || stage.Approvers.All(
                a => stage.SignOffs.Any(s => string.Equals(s.By, a, StringComparison.OrdinalIgnoreCase)));
        if (complete)
        {
            stage.Status = SdlcStageStatus.Approved;
            stage.FinishedAt = now;
        }
    }

    public static void ChangePlannedFinish(
        SdlcProject project, string key, DateOnly plannedFinish, string by, string reason, DateTimeOffset now)
    {
        var stage = project.Stages[IndexOf(project, key)];
        // The history line is written before the assignment so that it can show the old value next
        // to the new one.
        project.PendingHistory.Add(
            $"- {Stamp(now)} · {stage.Name}: {Day(stage.PlannedFinish)} → {Day(plannedFinish)} · {by} · {reason}");
        stage.PlannedFinish = plannedFinish;
    }

    public static void ChangeDelivery(
        SdlcProject project, DateTimeOffset delivery, string by, string reason, DateTimeOffset now)
    {
        project.PendingHistory.Add($"- {Stamp(now)} · Delivery: {Stamp(project.Delivery)} → {Stamp(delivery)} · {by} · {reason}");
        project.Delivery = delivery;
    }

    internal static IReadOnlyList<string> WaitingFor(SdlcProject project, int index)
    {
        var stage = project.Stages[index];
        // The first stage never waits.
        if (index == 0)
        {
            return [];
        }

        // A parallel stage waits only until its predecessor leaves NotStarted, inheriting whatever
        // that predecessor is waiting for.
        if (stage.RunsWithPrevious)
        {
            var previous = project.Stages[index - 1];
            // If the predecessor has not started, the result is whatever the predecessor waits for
            // plus the predecessor's own name, and Distinct removes repeats. Once the predecessor
            // has started, this stage waits for nothing.
            return previous.Status == SdlcStageStatus.NotStarted
                ? WaitingFor(project, index - 1).Append(previous.Name).Distinct().ToList()
                : new List<string>();
        }

        // For a sequential stage, the loop walks back through the previous group of parallel
        // stages until it reaches the group's head or index 0, collecting every stage that is not
        // approved. With stages A, B (parallel to A) and C, starting C checks B and then A, and
        // returns [A, B] when neither is approved. Insert(0) keeps the names in project order.
        var waitingFor = new List<string>();
        var cursor = index - 1;
        while (true)
        {
            if (project.Stages[cursor].Status != SdlcStageStatus.Approved)
            {
                waitingFor.Insert(0, project.Stages[cursor].Name);
            }

            if (!project.Stages[cursor].RunsWithPrevious || cursor == 0)
            {
                break;
            }

            cursor--;
        }

        return waitingFor;
    }

    private static int IndexOf(SdlcProject project, string key)
    {
        // Keys are compared exactly and with case, and the first matching stage wins.
        var index = project.Stages.FindIndex(stage => stage.Key == key);
        if (index < 0)
        {
            throw new SdlcProjectException($"There is no stage {key} in {project.Name}.");
        }

        return index;
    }

    /// <summary>
    /// The invariant culture and the offset keep history stamps the same on every machine.
    /// </summary>
    private static string Stamp(DateTimeOffset value) =>
        value.ToString("yyyy-MM-dd HH:mm zzz", System.Globalization.CultureInfo.InvariantCulture);

    private static string Day(DateOnly value) =>
        value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
