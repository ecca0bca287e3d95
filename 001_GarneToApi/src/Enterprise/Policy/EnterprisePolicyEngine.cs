/*
 * Evaluates an organization's policy for models, tools, shell commands, repository writes and
 * estimated spend, and returns an allow, deny or approval-required decision. Policies live in
 * memory, keyed by organization id without regard to case, and an organization that was never
 * configured gets a default policy. Each denial is also recorded on the agent timeline as a
 * blocked failure event; allowed results are not recorded. Approval is considered only after the
 * allow checks pass, by a case-insensitive substring match against the policy's approval list.
 */
using GarneTo.Api.Core.Agent.Timeline;

namespace GarneTo.Api.Enterprise.Policy;

public sealed class OrganizationPolicy
{
    public string OrganizationId { get; init; } = string.Empty;
    public IReadOnlyList<string> AllowedModels { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AllowedTools { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DenyCommands { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RequireApprovalFor { get; init; } = Array.Empty<string>();
    public bool AllowNetworkAccess { get; init; } = true;
    public bool AllowRepoWrite { get; init; } = true;
    public IReadOnlyList<string> SensitiveFileRules { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Per-task spend ceiling in US dollars. EvaluateSpend allows a cost equal to it, so the
    /// default of 2 admits exactly 2.00 and denies 2.01.
    /// </summary>
    public double MaxCostPerTaskUsd { get; init; } = 2;
    public int MaxAttempts { get; init; } = 5;
    public bool EnforceBranchProtection { get; init; } = true;
}

public sealed record EnterprisePolicyDecision(bool Allowed, bool RequiresApproval, string Reason);

public sealed class EnterprisePolicyEngine
{
    private readonly IAgentTimelineService _timeline;
    private readonly Dictionary<string, OrganizationPolicy> _policies = new(StringComparer.OrdinalIgnoreCase);

    public EnterprisePolicyEngine(IAgentTimelineService timeline)
    {
        _timeline = timeline;
    }

    public void Configure(OrganizationPolicy policy)
    {
        // Replaces any earlier policy for the same id, compared without case, so the latest
        // Configure call wins.
        _policies[policy.OrganizationId] = policy;
    }

    /// <summary>
    /// The default for an unknown organization is built fresh on each call and never stored. It
    /// allows every model and tool, denies no command, requires no approval and caps spend at 2.
    /// </summary>
    public OrganizationPolicy GetPolicy(string organizationId)
        => _policies.TryGetValue(organizationId, out var policy)
            ? policy
            : new OrganizationPolicy { OrganizationId = organizationId };

    public EnterprisePolicyDecision EvaluateModel(string taskId, string organizationId, string modelId)
    {
        var policy = GetPolicy(organizationId);
        // An empty allow-list means no model restriction. A non-empty one must contain the model
        // id, compared without case. Model checks never ask for approval.
        if (policy.AllowedModels.Count > 0 &&
            !policy.AllowedModels.Contains(modelId, StringComparer.OrdinalIgnoreCase))
        {
            return Deny(taskId, "model", $"Model '{modelId}' is not allowed by organization policy.");
        }

        return Allow();
    }

    public EnterprisePolicyDecision EvaluateTool(string taskId, string organizationId, string toolName)
    {
        var policy = GetPolicy(organizationId);
        if (policy.AllowedTools.Count > 0 &&
            !policy.AllowedTools.Contains(toolName, StringComparer.OrdinalIgnoreCase))
        {
            return Deny(taskId, "tool", $"Tool '{toolName}' is not allowed by organization policy.");
        }

        return ApprovalIfRequired(policy, toolName);
    }

    public EnterprisePolicyDecision EvaluateCommand(string taskId, string organizationId, string command)
    {
        var policy = GetPolicy(organizationId);
        // Deny tokens match as case-insensitive substrings anywhere in the command, so a token
        // denies every command that merely contains those letters.
        if (policy.DenyCommands.Any(token => command.Contains(token, StringComparison.OrdinalIgnoreCase)))
        {
            return Deny(taskId, "command", "Command is denied by organization policy.");
        }

        return ApprovalIfRequired(policy, command);
    }

    public EnterprisePolicyDecision EvaluateRepoWrite(string taskId, string organizationId)
    {
        var policy = GetPolicy(organizationId);
        if (!policy.AllowRepoWrite)
        {
            return Deny(taskId, "repo_write", "Repository write access is denied by organization policy.");
        }

        // Repository writes are checked for approval under the fixed action name "PushBranch", so
        // an approval entry such as "Push" applies here.
        return ApprovalIfRequired(policy, "PushBranch");
    }

    public EnterprisePolicyDecision EvaluateSpend(string taskId, string organizationId, double estimatedCostUsd)
    {
        var policy = GetPolicy(organizationId);
        return estimatedCostUsd <= policy.MaxCostPerTaskUsd
            ? Allow()
            : Deny(taskId, "spend", $"Estimated cost {estimatedCostUsd:0.00} exceeds organization task budget {policy.MaxCostPerTaskUsd:0.00}.");
    }

    private EnterprisePolicyDecision ApprovalIfRequired(OrganizationPolicy policy, string action)
    {
        // Each required entry is tested as a substring of the action, without case; for example,
        // the entry "shell" matches the tool name "run_shell".
        var requires = policy.RequireApprovalFor.Any(required =>
            action.Contains(required, StringComparison.OrdinalIgnoreCase));
        return new EnterprisePolicyDecision(true, requires, requires
            ? "Action requires approval by organization policy."
            : "Allowed.");
    }

    private EnterprisePolicyDecision Deny(string taskId, string stage, string reason)
    {
        // The stage is recorded as "policy." plus the stage name, for example "policy.spend".
        _timeline.Record(new AgentTimelineEvent
        {
            TaskId = taskId,
            Stage = "policy." + stage,
            Type = AgentTimelineEventType.Failure,
            Status = AgentTimelineStatus.Blocked,
            Title = "Policy denied action",
            Message = reason
        });
        return new EnterprisePolicyDecision(false, false, reason);
    }

    private static EnterprisePolicyDecision Allow() => new(true, false, "Allowed.");
}

public sealed record PolicyConfigurationReadModel
{
    public string PolicyNamespace { get; init; } = string.Empty;
    public IReadOnlyList<string> ActivePolicies { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> EnforcementModes { get; init; } = Array.Empty<string>();
}
