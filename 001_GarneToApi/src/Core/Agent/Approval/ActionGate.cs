/*
 * Decides whether an agent action may proceed, reporting each step through the optional stream
 * callback. Checks run in order: a probe-scope mismatch denies, a task test-file grant approves,
 * then a probe grant or ApprovalDecision.Decide may allow. Decide weighs the mode's settings, the
 * session grants and the tool's catalog entry. Anything else is denied if the task's surface lease
 * has ended. Otherwise it is registered as pending and awaited against lease end and cancellation,
 * and the pending entry is removed on every exit from that wait.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Infrastructure.Persistence;

namespace GarneTo.Api.Core.Agent.Approval;

/// <summary>语义级“作用部位”。</summary>
public sealed record ActionPart(ActionCategory Category, ActionScope Scope);

/// <summary>
/// 审批门：由 ApprovalDecision 求值得到 GateOutcome，本类完成强制与信号发射。
/// Allow 时发 action_auto_approved，Ask 时发 action_approval_required 并挂起。
/// </summary>
public sealed class ActionGate : IActionGate
{
    private IApprovalSettingsStore _settingsStore;
    private ISessionGrantStore _sessionGrants;
    private PendingActionDecisions _pendingActions;
    private SurfaceLeaseRegistry _surfaceLeases;
    /// <summary>
    /// A null optional store disables its shortcut: probe grants then never allow, and test-file
    /// grants are neither checked nor recorded.
    /// </summary>
    private TaskProbeGrantStore? _probeGrants;
    private TaskTestFileGrantStore? _testFileGrants;

    public ActionGate(IApprovalSettingsStore settingsStore, ISessionGrantStore sessionGrants, PendingActionDecisions pendingActions, SurfaceLeaseRegistry surfaceLeases, TaskProbeGrantStore? probeGrants = null, TaskTestFileGrantStore? testFileGrants = null)
    {
        _settingsStore = settingsStore;
        _sessionGrants = sessionGrants;
        _pendingActions = pendingActions;
        _surfaceLeases = surfaceLeases;
        _probeGrants = probeGrants;
        _testFileGrants = testFileGrants;
    }

    public async Task<ActionDecision> RequestAsync(ActionRequest action, AgentRequest request, Func<AgentStreamEvent, Task>? onStream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(request);
        // A probe scope that does not match the request is denied before settings or grants are
        // read, with feedback "probeScopeMismatch".
        if (action.ProbeScope is not null && !TaskProbeGrantStore.Matches(action, request))
        {
            var mismatch = new ActionDecision(Approved: false, ActionDecisionSource.SurfaceUnavailable, Feedback: "probeScopeMismatch");
            await EmitDecisionAsync(onStream, action, mismatch).ConfigureAwait(false);
            return mismatch;
        }
        var settings = _settingsStore.Get(request.ExperienceMode);
        // Session grants are keyed by conversation; a ConversationId of " " with TaskId "t1" reads
        // grants for "t1".
        var conversationId = string.IsNullOrWhiteSpace(action.ConversationId) ? action.TaskId : action.ConversationId;
        // Comparing with true treats a missing store as no grant; actions needing explicit
        // approval skip this shortcut.
        if (_testFileGrants?.Allows(action) == true && !action.RequiresExplicitApproval)
        {
            var testFileDecision = new ActionDecision(Approved: true, ActionDecisionSource.TaskTestFileGrant, Feedback: null);
            if (onStream is not null)
            {
                await onStream(Event("action_auto_approved", action, testFileDecision)).ConfigureAwait(false);
            }

            return testFileDecision;
        }
        var probeScope = action.ProbeScope;
        // Without a probe scope, or when its grant does not allow, the normal approval policy
        // decides.
        var outcome = probeScope is not null && (_probeGrants?.Allows(action.TaskId, probeScope.WorkspaceRoot) ?? false) ? new GateOutcome.Allow(AllowedBy.SessionGrant) : ApprovalDecision.Decide(settings, _sessionGrants.Get(conversationId), AgentToolCatalog.Get(action.Tool), action);
        if (outcome is GateOutcome.Allow allow)
        {
            // An action with a probe scope is reported as TaskProbeGrant; other allowances
            // translate their AllowedBy reason through Map.
            var decision = new ActionDecision(Approved: true, probeScope is not null ? ActionDecisionSource.TaskProbeGrant : Map(allow.By), Feedback: null);
            if (onStream is not null)
            {
                await onStream(Event("action_auto_approved", action, decision)).ConfigureAwait(false);
            }

            return decision;
        }

        if (_surfaceLeases.WhenEnded(action.TaskId).IsCompleted)
        {
            // Lease already ended before this action could suspend; do not put the
            // action into Pending.
            var unavailable = new ActionDecision(Approved: false, ActionDecisionSource.SurfaceUnavailable, Feedback: null);
            await EmitDecisionAsync(onStream, action, unavailable).ConfigureAwait(false);
            return unavailable;
        }

        // The record copy made by with is what gets registered and streamed, so both carry the
        // explicit-approval flag.
        if (ApprovalDecision.IsHardStop(action) && !action.RequiresExplicitApproval)
        {
            action = action with
            {
                RequiresExplicitApproval = true,
            };
        }

        // Register returns the task that completes with the user's decision; the entry stays
        // findable by ActionId until the finally block removes it.
        var pending = _pendingActions.Register(action, request.ExperienceMode);
        try
        {
            ActionDecision decision;
            if (onStream is not null)
            {
                await onStream(Event("action_approval_required", action, decision: null)).ConfigureAwait(false);
            }

            // An infinite delay bound to the token completes only when cancellation is requested,
            // giving WhenAny a cancellation branch without throwing.
            var safetyTimeout = Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);
            var winner = await Task.WhenAny(pending, _surfaceLeases.WhenEnded(action.TaskId), safetyTimeout).ConfigureAwait(false);
            if (!ReferenceEquals(winner, pending))
            {
                // Cancellation maps to Cancelled; the lease ending first maps to
                // SurfaceUnavailable.
                var interrupted = ReferenceEquals(winner, safetyTimeout) ? new ActionDecision(Approved: false, ActionDecisionSource.Cancelled, Feedback: null) : new ActionDecision(Approved: false, ActionDecisionSource.SurfaceUnavailable, Feedback: null);
                await EmitDecisionAsync(onStream, action, interrupted).ConfigureAwait(false);
                return interrupted;
            }

            decision = await pending.ConfigureAwait(false);
            // The store sees the decision before it is streamed, so a later matching action can be
            // auto-approved at the test-file check.
            _testFileGrants?.GrantIfApproved(action, decision);
            if (onStream is not null)
            {
                await onStream(Event("action_decision", action, decision)).ConfigureAwait(false);

                // A non-"once" grant, compared case-insensitively, adds a grant_added event after
                // the decision; Grant "session" yields two events, "ONCE" only one.
                if (decision.Approved && !string.Equals(decision.Grant, "once", StringComparison.OrdinalIgnoreCase))
                {
                    await onStream(Event("grant_added", action, decision)).ConfigureAwait(false);
                }
            }

            return decision;
        }
        finally
        {
            // Runs after approval, interruption or a throwing callback; the with copy keeps the
            // same ActionId.
            _pendingActions.Remove(action.ActionId);
        }
    }

    /// <summary>
    /// A null decision yields the approval-required message and no decision payload; otherwise
    /// Approved picks the message and "approve"/"deny".
    /// </summary>
    private static AgentStreamEvent Event(string eventName, ActionRequest action, ActionDecision? decision) => new()
    {
        Type = "status",
        EventName = eventName,
        TaskId = action.TaskId,
        Message = decision is null ? "Approval is required before this action can continue." : (decision.Approved ? $"Action approved by {decision.Source}." : $"Action denied: {decision.Source}."),
        ActionRequest = action,
        ActionDecision = decision is null ? null : new AgentActionDecisionEvent
        {
            ActionId = action.ActionId,
            Decision = decision.Approved ? "approve" : "deny",
            Source = decision.Source.ToString(),
            Grant = decision.Grant,
            Feedback = decision.Feedback,
            ExcludedPromotionIds = decision.ExcludedPromotionIds,
        },
    };

    private static Task EmitDecisionAsync(Func<AgentStreamEvent, Task>? onStream, ActionRequest action, ActionDecision decision) =>
        onStream is null ? Task.CompletedTask : onStream(Event("action_decision", action, decision));

    /// <summary>
    /// Any AllowedBy value without a case here throws ArgumentOutOfRangeException instead of
    /// producing a source.
    /// </summary>
    private static ActionDecisionSource Map(AllowedBy source) => source switch
    {
        AllowedBy.Autonomous => ActionDecisionSource.Autonomous,
        AllowedBy.Setting => ActionDecisionSource.Setting,
        AllowedBy.SessionGrant => ActionDecisionSource.SessionGrant,
        AllowedBy.Mixed => ActionDecisionSource.Mixed,
        AllowedBy.AlwaysAllowedTool => ActionDecisionSource.AlwaysAllowedTool,
        _ => throw new ArgumentOutOfRangeException(nameof(source), source, null),
    };
}
