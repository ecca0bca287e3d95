using GarneTo.Api.Infrastructure.Persistence;

namespace GarneTo.Api.Core.Agent.Approval;

/// <summary>
/// The single serialized keeper of the approval rules. Every user decision (HTTP, desktop, or a rule
/// covering an already-pending action) comes through here, so settings, session grants, and the pending
/// action move under one lock and a decision is never half-applied.
/// </summary>
public sealed class ActionDecisionCoordinator
{
    private readonly PendingActionDecisions _pendingActions;
    private readonly ISessionGrantStore _sessionGrants;
    private readonly IApprovalSettingsStore _settingsStore;
    private readonly TaskProbeGrantStore? _probeGrants;
    private readonly object _submissionSync = new();

    public ActionDecisionCoordinator(
        PendingActionDecisions pendingActions,
        ISessionGrantStore sessionGrants,
        IApprovalSettingsStore settingsStore,
        TaskProbeGrantStore? probeGrants = null)
    {
        _pendingActions = pendingActions;
        _sessionGrants = sessionGrants;
        _settingsStore = settingsStore;
        _probeGrants = probeGrants;
    }

    /// <summary>
    /// Records the user's decision and releases the waiting task, validating the grant against the
    /// action's risk and recording grants against the action's own experience mode.
    /// One lock makes the pending, experience mode, and settings check one operation.
    /// </summary>
    public ActionDecisionSubmission Submit(string taskId, string actionId,
        string decision, string grant, string feedback, IReadOnlyList<string>? excludedPromotionIds = null)
    {
        // Submissions are serialized so two decisions for the same action cannot both apply
        // grants.
        lock (_submissionSync)
        {
            return SubmitCore(taskId, actionId, decision, grant, feedback, excludedPromotionIds);
        }
    }

    /// <summary>
    /// Records the user's decision for a pending action without checking which task it belongs to.
    /// </summary>
    public ActionDecisionSubmission Submit(string actionId, string decision, string grant, string feedback)
    {
        lock (_submissionSync)
        {
            return SubmitCore(null, actionId, decision, grant, feedback, null);
        }
    }

    /// <summary>
    /// A null taskId skips the task ownership check; only the overload without a task id passes it.
    /// </summary>
    private ActionDecisionSubmission SubmitCore(string? taskId, string actionId,
        string decision, string grant, string feedback,
        IReadOnlyList<string>? excludedPromotionIds)
    {
        // An unknown action, or one pending for a different task, is reported as not waiting
        // rather than invalid.
        if (!_pendingActions.TryGetContext(actionId, out var pendingAction, out var mode) ||
            pendingAction is null ||
            (taskId is not null &&
                !string.Equals(pendingAction.TaskId, taskId, StringComparison.Ordinal)))
        {
            return new(
                ActionDecisionSubmissionStatus.NotWaiting,
                null,
                "Task is not waiting for this action.");
        }

        var normalizedDecision = decision?.Trim().ToLowerInvariant();
        // A blank grant means once; decision is not defaulted, so a blank decision fails
        // validation below.
        var normalizedGrant = string.IsNullOrWhiteSpace(grant) ? "once" : grant.Trim().ToLowerInvariant();
        var exclusions = (excludedPromotionIds ?? []).ToArray();
        // At most three exclusions, none blank or repeated, each naming an optional promotion
        // offered on this action, and only on an approval.
        if (exclusions.Length > 3 ||
            exclusions.Any(string.IsNullOrWhiteSpace) ||
            exclusions.Distinct(StringComparer.Ordinal).Count() != exclusions.Length ||
            exclusions.Any(id => pendingAction.OptionalPromotions.All(offer => offer.Id != id)) ||
            (exclusions.Length > 0 && normalizedDecision != "approve"))
        {
            return new(
                ActionDecisionSubmissionStatus.Invalid,
                null,
                "Only optional tests on this exact action may be excluded.");
        }
        if ((normalizedDecision is not ("approve" or "deny")) ||
            normalizedGrant is not ("once" or "session" or "always" or "task-probes"))
        {
            // "task-probes" is only meaningful for read-only `node --test` probes (verify.test scoped
            // gates); everywhere else it stays invalid.
            return new(
                ActionDecisionSubmissionStatus.Invalid,
                null,
                "Decision must be approve or deny and grant must be once, session, always, or task-probes.");
        }
        // A denial never creates a rule, so any grant sent with it is treated as once; this also
        // lets the high-risk check below pass for denials.
        if (normalizedDecision == "deny")
        {
            normalizedGrant = "once";
        }

        // A probe grant needs both a probe scope on the action and a probe store, and an action
        // with a probe scope accepts only once or task-probes.
        if ((normalizedGrant == "task-probes" &&
                (pendingAction.ProbeScope is null || _probeGrants is null)) ||
            (pendingAction.ProbeScope is not null &&
                normalizedGrant is "session" or "always"))
        {
            return new(
                ActionDecisionSubmissionStatus.Invalid,
                null,
                "Probe grants are limited to once or task-probes for this task and project.");
        }

        // A rule is only ever offered for categories the rules cover, and never offered at all for an
        // action a category label can understate. Both are also enforced here, because the label arrives
        // over HTTP; a declined grant degrades to a one-time approval and never blocks the action.
        if (normalizedGrant != "once" &&
            (pendingAction.Risk == ActionRisk.High ||
             pendingAction.Parts.Any(part => part.Category == ActionCategory.Other)))
        {
            return new(
                ActionDecisionSubmissionStatus.Invalid,
                null,
                "High-risk and uncategorized actions can only be approved once.");
        }

        if (normalizedDecision == "approve" && normalizedGrant == "task-probes")
        {
            // Both non-null here: the probe check above rejects task-probes when either the store
            // or the scope is missing.
            _probeGrants!.Grant(pendingAction.TaskId, pendingAction.ProbeScope!.WorkspaceRoot);
        }
        else if (normalizedDecision == "approve" && normalizedGrant == "session")
        {
            // A conversation's session grants belong to the conversation; a one-shot task keeps its own.
            _sessionGrants.Add(
                pendingAction.ConversationId ?? pendingAction.TaskId,
                pendingAction.Parts);
        }
        else if (normalizedDecision == "approve" && normalizedGrant == "always" &&
                 !TrySaveAlwaysSettings(mode, pendingAction, out var settingsError))
        {
            return new(
                ActionDecisionSubmissionStatus.Invalid,
                null,
                settingsError);
        }

        // Blank feedback is stored as null so the denial observation picks its no-feedback
        // wording.
        var decisionValue = new ActionDecision(
            normalizedDecision == "approve",
            ActionDecisionSource.User,
            string.IsNullOrWhiteSpace(feedback) ? null : feedback.Trim(),
            normalizedGrant)
        { ExcludedPromotionIds = exclusions };

        // The action can be resolved by another path between the lookup and here; only a
        // successful resolve reports Accepted, though a grant recorded above has already been
        // kept.
        return _pendingActions.TryResolve(actionId, decisionValue)
            ? new(ActionDecisionSubmissionStatus.Accepted, decisionValue, null)
            : new(
                ActionDecisionSubmissionStatus.NotWaiting,
                null,
                "Task is not waiting for this action.");
    }

    private bool TrySaveAlwaysSettings(
        string? experienceMode, ActionRequest action,
        out string? error)
    {
        // Two attempts at most: each rebuilds the covered settings and saves against the version
        // it read, so a concurrent save costs one retry before the user is asked to decide again.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var loaded = _settingsStore.Get(experienceMode);
            var merged = loaded;
            foreach (var part in action.Parts)
            {
                // Any part whose category cannot be covered fails the whole grant, so an "always"
                // rule is never saved for only some parts of a multi-part action.
                if (!TryCover(merged, action, part, out merged))
                {
                    error = $"Action category '{part.Category}' cannot be granted always.";
                    return false;
                }
            }

            // Rules changed while no lock was held: re-reading guarantees the saved covering result was
            // derived from the newest snapshot for this experience mode, not from a value every candidate
            // replaced. The second optimistic consumer of this version failing rereads once before denying.
            var fresh = _settingsStore.Get(experienceMode);
            merged = fresh;
            foreach (var part in action.Parts)
            {
                if (!TryCover(merged, action, part, out merged))
                {
                    error = $"Action category '{part.Category}' cannot be granted always.";
                    return false;
                }
            }

            // The save is conditional on fresh.Version, the snapshot the merged result was built
            // from; a newer version written in between makes Saved false rather than overwriting
            // it.
            var result = _settingsStore.Save(experienceMode, fresh.Version, merged);
            if (result.Saved)
            {
                error = null;
                return true;
            }
        }

        error = "Approval settings changed concurrently. Try the decision again.";
        return false;
    }

    /// <summary>
    /// Produces the approval settings with this action made permanently safe for its categories, or
    /// reports that its category cannot be granted "always". The model's <c>requires_approval</c>
    /// declaration is what separates a safe command from an unsafe one — a bare "run commands" grant
    /// would auto-approve the unsafe class, which in the cloud API host means arbitrary host execution.
    /// </summary>
    private static bool TryCover(
        ApprovalSettings settings, ActionRequest action, ActionPart part,
        out ApprovalSettings updated)
    {
        updated = part.Category switch
        {
            ActionCategory.ReadFile => part.Scope == ActionScope.Workspace
                ? settings with { ReadFiles = true }
                : settings with { ReadFilesOutsideWorkspace = true },
            ActionCategory.WriteFile when part.Scope == ActionScope.Workspace
                => settings with { EditFiles = true },
            ActionCategory.WriteFile when part.Scope == ActionScope.OutsideWorkspace
                => settings with { EditFilesOutsideWorkspace = true },
            // A command the model declared safe may run on its own; any other command needs a rule
            // for it specifically, and never one that would also cover deploys, pushes, and scripts.
            ActionCategory.RunCommand when action.ModelDeclaredSafe == true
                => settings with { SafeCommands = true },
            ActionCategory.Network => settings with { Network = true },
            ActionCategory.Mcp => settings with { Mcp = true },
            ActionCategory.Git when !action.Irreversible => settings with { Git = true },
            _ => settings
        };

        // This must list exactly the cases the first switch changes; a category that falls to the
        // default there leaves the settings unchanged and must report false here.
        return part.Category switch
        {
            ActionCategory.ReadFile => true,
            ActionCategory.WriteFile when part.Scope is ActionScope.Workspace or ActionScope.OutsideWorkspace
                => true,
            ActionCategory.RunCommand when action.ModelDeclaredSafe == true => true,
            ActionCategory.Network => true,
            ActionCategory.Mcp => true,
            ActionCategory.Git when !action.Irreversible => true,
            _ => false
        };
    }
}
