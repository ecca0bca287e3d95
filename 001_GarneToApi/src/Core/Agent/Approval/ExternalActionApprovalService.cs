/*
 * Creates, decides and releases approval requests for actions proposed from outside the agent
 * loop, and journals each step to the conversation log. Create turns a tool call into an action,
 * hashes its payload and asks the approval rules whether current settings or session grants
 * already allow it; otherwise it parks the action in the shared pending registry. Decide reads
 * that parked action before passing the user's answer to the coordinator, and ReleaseConversation
 * denies everything still pending for one conversation. All three write through Record, which
 * never lets a log failure escape.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Persistence;
using GarneTo.Api.Infrastructure.Persistence;

namespace GarneTo.Api.Core.Agent.Approval;

public sealed record ExternalActionApprovalResult(
    string ActionId,
    bool Approved,
    bool Pending,
    string PayloadHash,
    string? By,
    ActionRequest Action);

public sealed class ExternalActionApprovalService(
    IApprovalSettingsStore settingsStore,
    ISessionGrantStore sessionGrants,
    PendingActionDecisions pendingActions,
    IConversationLog conversationLog)
{
    public ExternalActionApprovalResult Create(
        ExternalActionApprovalRequest request,
        string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(request.ConversationId))
            throw new ArgumentException("Conversation id is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.Tool))
            throw new ArgumentException("Tool is required.", nameof(request));
        if (request.Payload == null)
            throw new ArgumentException("Payload is required.", nameof(request));

        // The N format gives 32 hex digits with no dashes, so ids look like "external:" followed
        // by 32 characters and are unique per call.
        var actionId = $"external:{Guid.NewGuid():N}";
        // Every external action in one conversation shares a task id; for " c1 " this becomes
        // "external:c1".
        var taskId = "external:" + request.ConversationId.Trim();
        var d = AgentToolCatalog.Get(request.Tool.Trim());
        var action = ActionFacts.From(
            actionId, taskId, request.ConversationId.Trim(), d, request.Arguments,
            workspaceRoot, rationale: null);
        var payloadHash = Hash(request.Payload);
        // The hash and description are added after the facts are built because Describe needs the
        // finished targets; a write-file action uses the raw payload as its diff preview, and any
        // other action keeps the preview it already had.
        action = action with
        {
            PayloadHash = payloadHash,
            Description = Describe(action),
            Preview = action.Parts.Any(part => part.Category == ActionCategory.WriteFile)
                ? new ActionPreview(Diff: request.Payload)
                : action.Preview
        };

        var settings = settingsStore.Get(request.ExperienceMode);
        var grants = sessionGrants.Get(request.ConversationId.Trim());
        var decision = ApprovalDecision.Decide(settings, grants, d, action);
        // Only an Allow outcome skips the queue; every other outcome, whatever its kind, leads to
        // a pending registration.
        if (decision is GateOutcome.Allow allow)
        {
            Record(request.ConversationId, action, "action_auto_approved",
                new { action, approved = true, by = allow.By.ToString() });
            return new(actionId, true, false, payloadHash, allow.By.ToString(), action);
        }

        // The task returned by Register is not awaited here; the result reports Pending true and
        // the decision arrives later through Decide.
        pendingActions.Register(action, request.ExperienceMode);
        Record(request.ConversationId, action, "action_approval_required", new { action });
        return new(actionId, false, true, payloadHash, null, action);
    }

    public ExternalActionDecisionResult Decide(
        string actionId,
        ExternalActionDecisionRequest request,
        ActionDecisionCoordinator coordinator)
    {
        // The action is read before submission so it is still at hand for the journal entries
        // below, whatever submission does to the pending entry.
        if (!pendingActions.TryGetContext(actionId, out var action, out _) || action is null)
            throw new InvalidOperationException("Not waiting for this action.");

        var submission = coordinator.Submit(
            actionId,
            request.Decision,
            request.Grant,
            request.Feedback);
        if (submission.Status == ActionDecisionSubmissionStatus.NotWaiting)
            throw new InvalidOperationException(submission.Error ?? "Not waiting for this action.");
        if (submission.Status == ActionDecisionSubmissionStatus.Invalid || submission.Decision is null)
            throw new ArgumentException(submission.Error ?? "The action decision is invalid.", nameof(request));

        var decision = submission.Decision;

        // Actions without a conversation id are journaled under their task id instead.
        Record(action.ConversationId ?? action.TaskId, action, "action_decision",
            new
            {
                action,
                decision = decision.Approved ? "approve" : "deny",
                source = decision.Source.ToString(),
                grant = decision.Grant,
                feedback = decision.Feedback
            });
        // A grant event is journaled for any approval whose grant is not "once", compared without
        // case, including a null grant.
        if (decision.Approved && !string.Equals(decision.Grant, "once", StringComparison.OrdinalIgnoreCase))
        {
            Record(action.ConversationId ?? action.TaskId, action, "grant_added",
                new { action, grant = decision.Grant });
        }

        return new(
            actionId,
            decision.Approved,
            action.PayloadHash ?? string.Empty,
            decision.Feedback,
            decision.Source.ToString());
    }

    public int ReleaseConversation(string conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
            return 0;
        var key = conversationId.Trim();
        // The list is taken before resolving because ResolveForConversation removes the entries,
        // after which they could no longer be found for journaling.
        var actions = pendingActions.GetForConversation(key);
        // Released actions are denied with a one-time grant, so no lasting permission results from
        // the release.
        var decision = new ActionDecision(
            Approved: false,
            ActionDecisionSource.SurfaceUnavailable,
            Feedback: null,
            Grant: "once");
        var released = pendingActions.ResolveForConversation(key, decision);
        foreach (var action in actions)
        {
            Record(key, action, "action_decision",
                new
                {
                    action,
                    decision = "deny",
                    source = decision.Source.ToString(),
                    grant = decision.Grant,
                    feedback = decision.Feedback
                });
        }
        // The count covers only entries this call actually resolved, which may be fewer than the
        // actions journaled if another caller resolved one in between.
        return released;
    }

    private void Record(string conversationId, ActionRequest action, string eventName, object payload)
    {
        try
        {
            // The payload must serialize to a JSON object, because EnumerateObject only accepts
            // objects; a failure here ends in the empty catch.
            var element = JsonSerializer.SerializeToElement(payload);
            var values = element.EnumerateObject()
                .ToDictionary(property => property.Name, property => property.Value.Clone());
            // Set last, so it overwrites any payload property that is also called eventName.
            values["eventName"] = JsonSerializer.SerializeToElement(eventName);
            conversationLog.Append(new ConversationEntryDraft(
                ConversationKey: conversationId,
                Kind: ConversationEntryKind.Event,
                Role: "event",
                Content: action.Description ?? action.Tool,
                TaskId: action.TaskId,
                IdempotencyKey: action.ActionId + ":" + eventName,
                Payload: JsonSerializer.SerializeToElement(values)));
        }
        catch
        {
            // Journal writes are best-effort; they must not disturb the action decision.
        }
    }

    /// <summary>
    /// With tool "write" and targets a.txt and b.txt this returns "write: a.txt, b.txt"; with no
    /// targets it returns just "write".
    /// </summary>
    private static string Describe(ActionRequest action)
    {
        return action.Targets.Count == 0
            ? action.Tool
            : action.Tool + ": " + string.Join(", ", action.Targets);
    }

    private static string Hash(string payload)
    {
        // SHA-256 over the UTF-8 bytes, written as 64 lowercase hex characters, so the same
        // payload text always yields the same hash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }
}
