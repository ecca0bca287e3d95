/*
 * Turns pending tool actions, held file changes and clarification questions into outcomes for a
 * worker task. Each Choose method settles the outcome first: from the policy, or from the prompter
 * when the policy neither approves nor denies. It then returns a closure that later posts that
 * outcome through the client, and the Handle methods run both halves back to back. A conflict
 * reply from the worker becomes AlreadyDecided instead of an exception. Clarification answers
 * start a follow-up task rather than posting a decision.
 */
using GarneTo.Contracts.Worker;
using PelvoRia.Worker;

namespace PelvoRia.Interaction;

/// <summary>
/// ExitCode is 0 with the started task when an answer was given, and 3 with a null task otherwise.
/// </summary>
public sealed record ClarificationResult(int ExitCode, WorkerTaskResponse? NextTask);

// Settles pending actions and changes by policy or by asking, and sends each
// decision to the worker.
public sealed class ApprovalCoordinator
{
    /// <summary>
    /// Shared, read-only collaborators; verbose only controls whether a conflict is announced on
    /// output.
    /// </summary>
    WorkerClient client; ApprovalPrompter prompter; ApprovalPolicy policy; System.IO.TextWriter output; bool verbose;
    public ApprovalCoordinator(WorkerClient client, ApprovalPrompter prompter, ApprovalPolicy policy, System.IO.TextWriter output, bool verbose = false) { this.client = client; this.prompter = prompter; this.policy = policy; this.output = output; this.verbose = verbose; }

    /// <summary>
    /// Awaits the choice, then immediately invokes the returned send step with the same token.
    /// </summary>
    public async Task<InteractionResult> HandleActionAsync(string taskId, CliActionRequest action, CancellationToken cancellationToken)
        => await (await ChooseActionAsync(taskId, action, cancellationToken))(cancellationToken);

    /// <summary>
    /// True only for an explicit Deny disposition; a disposition that would prompt counts as not
    /// declining.
    /// </summary>
    public bool DeclinesWithoutAPerson(CliActionRequest action)
        => policy.ForAction(action) == ApprovalDisposition.Deny;

    // The choice is made now; the returned step sends it to the worker. The
    // method above composes both steps.
    public async Task<Func<CancellationToken, Task<InteractionResult>>> ChooseActionAsync(string taskId, CliActionRequest action, CancellationToken cancellationToken)
    {
        // Any disposition other than Approve or Deny falls to the interactive prompt in the switch
        // below.
        var disposition = policy.ForAction(action);
        var decision = disposition switch
        {
            ApprovalDisposition.Approve => new PromptDecision("approve", "once", null, null),
            ApprovalDisposition.Deny => new PromptDecision("deny", "once", action.Offer ? "auto mode does not accept offers" : "not approved in non-interactive mode", null),
            _ => await prompter.PromptActionAsync(action, cancellationToken)
        };
        // The decision is captured in the closure, so nothing reaches the worker until the caller
        // invokes it.
        return token => SendActionAsync(taskId, action, decision, token);
    }

    /// <summary>
    /// Maps the prompt decision onto the worker's action-decision request, carrying grant, feedback
    /// and excluded promotion ids unchanged.
    /// </summary>
    async Task<InteractionResult> SendActionAsync(string taskId, CliActionRequest action, PromptDecision decision, CancellationToken cancellationToken)
    {
        try { await client.DecideActionAsync(taskId, action.ActionId, new(decision.Decision, decision.Grant, decision.Feedback, decision.ExcludedPromotionIds), cancellationToken); }
        catch (WorkerRequestException exception) when (exception.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            // Only a Conflict status is absorbed here; any other WorkerRequestException propagates
            // to the caller.
            if (verbose) await output.WriteLineAsync("(decided by approval settings)");
            return InteractionResult.AlreadyDecided;
        }
        // Any decision string other than "approve" reports Denied, including feedback-only
        // denials.
        return decision.Decision == "approve" ? InteractionResult.Approved : InteractionResult.Denied;
    }
    // All of a task's held writes approve or refuse together.
    public async Task<InteractionResult> HandleChangesAsync(string taskId, IReadOnlyList<CliPendingPatch> patches, CancellationToken cancellationToken)
        => await (await ChooseChangesAsync(taskId, patches, cancellationToken))(cancellationToken);

    public async Task<Func<CancellationToken, Task<InteractionResult>>> ChooseChangesAsync(string taskId, IReadOnlyList<CliPendingPatch> patches, CancellationToken cancellationToken)
    {
        if (patches.Count is 0) throw new ArgumentException("At least one pending patch is required.", nameof(patches));
        // Ordinal distinct ids: patches tagged "a" and "a" collapse to one id and pass, while "a"
        // and "b" give two ids and are refused below.
        var approvalIds = patches.Select(patch => patch.ApprovalId).Distinct(StringComparer.Ordinal).ToArray();
        if (approvalIds.Length != 1 || string.IsNullOrWhiteSpace(approvalIds[0])) throw new ArgumentException("Pending patches must share one non-empty approval id.", nameof(patches));
        // Changes use a single policy-wide disposition, unlike actions, which are judged one by
        // one.
        var disposition = policy.ForChanges();
        var decision = disposition switch
        {
            ApprovalDisposition.Approve => new PromptDecision("approve", "once", null, null),
            ApprovalDisposition.Deny => new PromptDecision("deny", "once", "not approved in non-interactive mode", null),
            _ => await prompter.PromptChangesAsync(patches, cancellationToken)
        };
        // The idempotency key is created once at choice time and captured, so invoking the
        // returned step twice sends the same key.
        var request = new WorkerTaskDecisionRequest(approvalIds[0], decision.Feedback, Guid.NewGuid().ToString("N"));
        return token => SendChangesAsync(taskId, decision, request, token);
    }

    async Task<InteractionResult> SendChangesAsync(string taskId, PromptDecision decision, WorkerTaskDecisionRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // Approval and rejection are separate client calls sharing one request; a rejection's
            // feedback travels in that request.
            if (decision.Decision == "approve") await client.ApproveAsync(taskId, request, cancellationToken);
            else await client.RejectAsync(taskId, request, cancellationToken);
        }
        // A conflict means the changes were already decided.
        catch (WorkerRequestException exception) when (exception.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            if (verbose) await output.WriteLineAsync("(decided by approval settings)");
            return InteractionResult.AlreadyDecided;
        }
        return decision.Decision == "approve" ? InteractionResult.Approved : InteractionResult.Denied;
    }

    public async Task<ClarificationResult> HandleClarificationAsync(WorkerTaskResponse current, WorkerTaskCreateRequest previousRequest, string question, CancellationToken cancellationToken)
    {
        // Without interactivity there is no prompt and no new task, only exit code 3.
        if (!policy.IsInteractive) return new(3, null);
        // Offered choices come from the current task's result JSON; an empty list still lets a
        // free-text answer through.
        var answer = await prompter.PromptClarificationAsync(question, ClarificationChoice.From(current.Result), cancellationToken);
        // No answer is declining to answer: exit code 3, as in non-interactive mode.
        if (answer is null) return new(3, null);
        // The answer replaces both prompts, the current conversation id wins when present, and a
        // fresh idempotency key keeps the follow-up from being treated as a repeat of the earlier
        // request.
        var next = previousRequest with { Prompt = answer, OriginalPrompt = answer, ConversationId = current.ConversationId ?? previousRequest.ConversationId, IdempotencyKey = Guid.NewGuid().ToString("N"), InteractiveSurfaceExpected = true };
        var task = await client.StartTaskAsync(next, cancellationToken);
        return new(0, task);
    }
}

public sealed record CliActionPart(string Category, string Scope);

/// <summary>
/// Id is what an [n] answer adds to the excluded list; Path and ProofId are only shown in the
/// question.
/// </summary>
public sealed record CliOptionalPromotion(string Id, string Path, string ProofId);
