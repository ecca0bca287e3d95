/*
 * Turns the model's chosen next step into an AgentDecision the run can act on.
 * AgentDecisionPromptBuilder asks for JSON against AgentDecisionJsonSchema and lists every
 * AgentNextActionType name. AgentDecisionService pulls a complete JSON object out of the reply,
 * reads it into an AgentDecisionProposal and hands it to AgentDecisionGuard. The guard checks the
 * action name, then the retry limit, then destructive approval, and only then passes a full
 * AgentDecision and the session state to the runtime loop's own ValidateDecision. The service
 * returns just the Decision of the result, so a refusal reaches the caller as the decision
 * AgentDecisionResult.Reject builds.
 */
using System.Text;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Runtime;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Decision;

/// <summary>A decision as the model wrote it, before its action name is checked.</summary>
public sealed class AgentDecisionProposal
{
    public string NextAction { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public string UserVisibleMessage { get; init; } = string.Empty;
    public string? TargetPath { get; init; }
    public string? RequiredTool { get; init; }
    public string? RequiredCommand { get; init; }
    public IReadOnlyList<string> Constraints { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Refuses a proposal naming no known action, one past the retry limit, a destructive action
/// without approval, or one the runtime loop refuses (ended run, target out of scope).
/// </summary>
public sealed class AgentDecisionGuard : IAgentDecisionGuard
{
    /// <summary>
    /// Compared with a strict greater-than, so a retryCount of 3 still allows every action. At 4,
    /// only StopBlocked, Complete and AskUserClarification get through.
    /// </summary>
    public const int MaxRetries = 3;

    /// <summary>
    /// Actions that change files, run commands or roll back. Without approval they are not simply
    /// refused but turned into a RequestApproval decision.
    /// </summary>
    private static readonly HashSet<AgentNextActionType> Destructive = new()
    {
        AgentNextActionType.ApplyPatch,
        AgentNextActionType.RunCommand,
        AgentNextActionType.RollbackCheckpoint,
        AgentNextActionType.ApplyToAllRelevantCandidates
    };

    private readonly IAgentRuntimeLoop _runtimeLoop;

    public AgentDecisionGuard(IAgentRuntimeLoop? runtimeLoop = null)
    {
        _runtimeLoop = runtimeLoop ?? new AgentRuntimeLoop();
    }

    public AgentDecisionResult Validate(AgentDecisionProposal proposal, AgentSessionState state, int retryCount, bool destructiveApprovalGranted)
    {
        // TryParse ignores case and also accepts numeric text, so IsDefined is needed as well:
        // "applypatch" passes, while "99" parses to an undefined value and is refused.
        if (!Enum.TryParse<AgentNextActionType>(proposal.NextAction, ignoreCase: true, out var action) ||
            !Enum.IsDefined(action))
        {
            return AgentDecisionResult.Reject($"Unknown next action '{proposal.NextAction}'.");
        }

        // Past the limit the model may still end the run or ask the user instead of retrying
        // again.
        if (retryCount > MaxRetries && action is not (AgentNextActionType.StopBlocked or AgentNextActionType.Complete or AgentNextActionType.AskUserClarification))
        {
            return AgentDecisionResult.Reject($"Retry limit of {MaxRetries} reached.");
        }

        if (Destructive.Contains(action) && !destructiveApprovalGranted)
        {
            // The refusal still carries a RequestApproval decision with the proposal's reason,
            // message and target path, and that decision is what the service hands back.
            return new AgentDecisionResult
            {
                IsValid = false,
                RejectionReason = $"{action} needs approval first.",
                Decision = new AgentDecision
                {
                    NextAction = AgentNextActionType.RequestApproval,
                    Reason = proposal.Reason,
                    UserVisibleMessage = proposal.UserVisibleMessage,
                    TargetPath = proposal.TargetPath
                }
            };
        }

        // Reached only after all three checks pass. The runtime loop gets the whole proposal,
        // including tool, command and constraints.
        return _runtimeLoop.ValidateDecision(new AgentDecision
        {
            NextAction = action,
            Reason = proposal.Reason,
            UserVisibleMessage = proposal.UserVisibleMessage,
            TargetPath = proposal.TargetPath,
            RequiredTool = proposal.RequiredTool,
            RequiredCommand = proposal.RequiredCommand,
            Constraints = proposal.Constraints
        }, state);
    }
}

/// <summary>Reads the model's decision JSON and passes it through the guard.</summary>
public sealed class AgentDecisionService : IAgentDecisionService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IAgentDecisionGuard _guard;

    public AgentDecisionService(IAgentDecisionGuard guard)
    {
        _guard = guard;
    }

    /// <summary>Unreadable JSON stops the run blocked rather than guessing an action.</summary>
    public AgentDecision ResolveNextActionFromJson(string decisionJson, AgentSessionState state, int retryCount, bool destructiveApprovalGranted = false)
    {
        AgentDecisionProposal? proposal;
        try
        {
            // When a complete JSON object can be found inside the reply, only that object is read;
            // otherwise the whole text is tried. A JSON null literal also ends with a null
            // proposal.
            proposal = JsonSerializer.Deserialize<AgentDecisionProposal>(
                JsonResponseExtractor.TryExtractCompleteJsonObject(decisionJson, out var json, out _) ? json : decisionJson,
                JsonOptions);
        }
        catch (JsonException)
        {
            proposal = null;
        }

        // IsValid and RejectionReason are dropped here; only the decision goes out.
        return proposal is null
            ? AgentDecisionResult.Reject("The decision was not valid JSON.").Decision
            : _guard.Validate(proposal, state, retryCount, destructiveApprovalGranted).Decision;
    }
}

/// <summary>Asks the model for its next action, given the task's state and its latest failure.</summary>
public sealed class AgentDecisionPromptBuilder : IAgentDecisionPromptBuilder
{
    public string Build(AgentSessionState state, AgentFailureDetails? latestFailure = null)
    {
        var prompt = new StringBuilder()
            .AppendLine("Choose the next action for this task. Return only JSON matching this schema:")
            .AppendLine(AgentDecisionJsonSchema.Schema)
            .AppendLine($"Allowed nextAction values: {string.Join(", ", Enum.GetNames<AgentNextActionType>())}.")
            .AppendLine($"Objective: {state.Objective}")
            .AppendLine($"Status: {state.Status}; attempts so far: {state.Attempts.Count}.");
        if (state.ApprovedScope.Count > 0)
        {
            prompt.AppendLine($"Approved scope: {string.Join(", ", state.ApprovedScope)}");
        }

        // Only the five latest attempts are listed, oldest first: with eight attempts, the fourth
        // to the eighth appear.
        foreach (var attempt in state.Attempts.TakeLast(5))
        {
            prompt.AppendLine($"- {attempt.Action} {attempt.TargetPath}: {(attempt.Succeeded ? "succeeded" : "failed: " + attempt.FailureReason)}");
        }

        if (latestFailure is not null)
        {
            prompt.AppendLine($"Latest failure ({latestFailure.FailureType}, {(latestFailure.Recoverable ? "recoverable" : "not recoverable")}): {latestFailure.Reason}");
        }

        return prompt.ToString();
    }
}
