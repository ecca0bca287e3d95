/*
 * Chooses the model id for one agent prompt by walking an ordered chain and passing each pick
 * through the coding-agent policy gate. A user-fixed model from the ambient access-tier context is
 * tried first. Otherwise the settings come from the enterprise policy when it is enabled, or from
 * local options, and disabled settings yield an empty id. Next come the canonical
 * complexity-and-tier router, the hard-edit model for qualifying Modify prompts, the optional
 * model router, and finally a fixed per-task-type model.
 */
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Contracts.Cloud;

namespace GarneTo.Api.Core.Agent;

public sealed class ModelRoutingPolicyService : IModelRoutingPolicyService
{
    private readonly ModelRoutingOptions _options;
    private readonly IEnterprisePolicyService _enterprisePolicyService;
    private readonly ModelRouter? _modelRouter;
    private readonly ICodingAgentPolicyGate _policyGate;
    private readonly ILogger<ModelRoutingPolicyService> _logger;
    /// <summary>
    /// The canonical path needs both the router and the options monitor. If either is absent, or
    /// the monitor's current value is not enabled, TryCanonicalSelect returns null; the monitor is
    /// read on each call, so toggling Enabled takes effect without rebuilding this service.
    /// </summary>
    private readonly CanonicalModelRouter? _canonicalRouter;
    private readonly IOptionsMonitor<CanonicalRoutingOptions>? _canonicalOptions;

    public ModelRoutingPolicyService(
        IOptions<ModelRoutingOptions> options,
        ILogger<ModelRoutingPolicyService> logger,
        IEnterprisePolicyService? enterprisePolicyService = null,
        ModelRouter? modelRouter = null,
        ICodingAgentPolicyGate? policyGate = null,
        CanonicalModelRouter? canonicalRouter = null,
        IOptionsMonitor<CanonicalRoutingOptions>? canonicalOptions = null)
    {
        _options = options.Value;
        // Absent enterprise policy and policy gate services are replaced by their null-object
        // instances, so later code calls them without null checks.
        _enterprisePolicyService = enterprisePolicyService ?? NullEnterprisePolicyService.Instance;
        _modelRouter = modelRouter;
        _policyGate = policyGate ?? NullCodingAgentPolicyGate.Instance;
        _logger = logger;
        _canonicalRouter = canonicalRouter;
        _canonicalOptions = canonicalOptions;
    }

    public string SelectModel(StructuredPrompt prompt, AgentIntent intent)
    {
        // A user-fixed model bypasses role routing for this request;
        // the policy check still applies.
        var ambientRouting = AccessTierAmbientContext.Current;
        // This check runs before the Enabled test, so a user-fixed model is still returned when
        // routing is disabled, provided the gate allows it or supplies a default; a blank
        // FixedModelId falls through to normal routing.
        if (ambientRouting is { Mode: RoutingMode.UserFixed } && !string.IsNullOrWhiteSpace(ambientRouting.FixedModelId))
        {
            return EnsurePolicyAllowedModel(ambientRouting.FixedModelId!, prompt);
        }

        var enterprisePolicy = _enterprisePolicyService.GetEffectivePolicy(null);
        // With enterprise policy off, local options are copied into the same shape so the rest of
        // the method reads one settings object; AllowReasonerForPatchGeneration is not in that
        // shape and is read from local options.
        var modelRoutingOptions = enterprisePolicy.Enabled
            ? enterprisePolicy.ModelRouting
            : new EnterpriseModelRoutingPolicyOptions
            {
                Enabled = _options.Enabled,
                PlannerModel = _options.PlannerModel,
                StandardExecutionModel = _options.StandardExecutionModel,
                HardEditModel = _options.HardEditModel,
                HardEditScopeFileThreshold = _options.HardEditScopeFileThreshold,
                HardEditContextCharThreshold = _options.HardEditContextCharThreshold
            };

        if (!modelRoutingOptions.Enabled)
        {
            // Returns empty without consulting the gate's default, unlike a denied pick, which
            // goes through the fallback in EnsurePolicyAllowedModel.
            return string.Empty;
        }

        var stage = ResolveStage(prompt);

        // The canonical router is the primary path when it is enabled and a
        // routing context is active.
        var canonicalModel = TryCanonicalSelect(prompt, intent, stage);
        if (canonicalModel is not null)
        {
            return EnsurePolicyAllowedModel(canonicalModel, prompt);
        }

        // Hard edits skip the model router: for example, a Modify prompt whose intent requires
        // three paths under a threshold of 2 goes straight to HardEditModel when the local flag
        // allows it.
        if (prompt.TaskType == TaskType.Modify
            && _options.AllowReasonerForPatchGeneration
            && IsHardEdit(intent, modelRoutingOptions))
        {
            return EnsurePolicyAllowedModel(modelRoutingOptions.HardEditModel, prompt);
        }

        var routed = _modelRouter?.Route(new ModelRouteRequest(
            Stage: stage,
            RequiredCapabilities: ResolveCapabilities(stage, prompt.TaskType),
            EstimatedPromptTokens: EstimatePromptTokens(prompt)));
        // A failed or blank route falls through to the per-task-type options instead of returning
        // empty.
        if (routed?.Succeeded == true && !string.IsNullOrWhiteSpace(routed.ModelId))
        {
            _logger.LogInformation(
                "Model router selected model. stage={Stage} taskType={TaskType} templateId={TemplateId} provider={Provider} model={Model}",
                stage,
                prompt.TaskType,
                prompt.TemplateId,
                routed.Provider,
                routed.ModelId);
            return EnsurePolicyAllowedModel(routed.ModelId, prompt);
        }

        var selectedModel = prompt.TaskType switch
        {
            TaskType.Plan => modelRoutingOptions.PlannerModel,
            TaskType.Modify when IsHardEdit(intent, modelRoutingOptions) && _options.AllowReasonerForPatchGeneration => modelRoutingOptions.HardEditModel,
            _ => modelRoutingOptions.StandardExecutionModel
        };

        _logger.LogInformation(
            "Model routing selected model. taskType={TaskType} promptType={PromptType} targetPath={TargetPath} model={Model}",
            prompt.TaskType,
            prompt.PromptType,
            intent.TargetPath ?? "<none>",
            selectedModel);

        return EnsurePolicyAllowedModel(selectedModel, prompt);
    }

    /// <summary>
    /// Every non-empty result of SelectModel passes here: the id is trimmed and evaluated, and a
    /// denied or blank id is replaced by the gate's non-local default for this task and prompt
    /// type. Empty comes back only when that default is also denied, so callers must treat empty as
    /// no usable model.
    /// </summary>
    private string EnsurePolicyAllowedModel(string modelId, StructuredPrompt prompt)
    {
        // An id like '  m1 ' is evaluated and returned as 'm1'; a blank id skips evaluation and
        // goes straight to the default fallback.
        var normalizedModelId = modelId?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(normalizedModelId))
        {
            var decision = _policyGate.EvaluateModel(normalizedModelId);
            if (decision.Allowed)
            {
                return normalizedModelId;
            }

            _logger.LogWarning(
                "Model routing selected a policy-denied model. taskType={TaskType} promptType={PromptType} model={Model} reason={Reason}",
                prompt.TaskType,
                prompt.PromptType,
                normalizedModelId,
                decision.Reason);
        }

        var fallback = _policyGate.EvaluateDefaultModel(
            useLocal: false,
            taskType: prompt.TaskType,
            promptType: prompt.PromptType.ToString());
        if (fallback.Allowed)
        {
            return fallback.ModelId;
        }

        _logger.LogWarning(
            "No policy-allowed model available for prompt. taskType={TaskType} promptType={PromptType} reason={Reason}",
            prompt.TaskType,
            prompt.PromptType,
            fallback.Policy.Reason);

        return string.Empty;
    }

    /// <summary>
    /// Canonical complexity+tier policy router. Returns null when the router
    /// is disabled, no routing context is active, or no model is selected,
    /// which falls through to the existing fallback chain.
    /// </summary>
    private string? TryCanonicalSelect(StructuredPrompt prompt, AgentIntent intent, string stage)
    {
        if (_canonicalRouter is null || _canonicalOptions?.CurrentValue.Enabled != true)
        {
            return null;
        }

        // Unlike SelectModel's fixed-mode check, any active context qualifies here, and its Mode,
        // FixedModelId and ByokProvider are passed to the router.
        var active = AccessTierAmbientContext.Current;
        if (active is null)
        {
            return null; // no activation-resolved tier => legacy path
        }

        // These signals mirror IsHardEdit's inputs: the required path count, and section text
        // length divided by four as a rough token count, so 8,000 characters gives 2,000.
        var required = PlanningTargetResolver.GetRequiredPaths(intent).Count;
        var contextChars = intent.RelevantSections.Sum(section => section.Content?.Length ?? 0);
        var complexity = TaskComplexityClassifier.Classify(new TaskComplexitySignals(
            TaskType: prompt.TaskType.ToString(),
            RequiredPathCount: required,
            ContextTokenEstimate: contextChars / 4,
            Retry: false,
            Repair: false,
            DiagnosticsSurfaced: false,
            DiagnosticCount: intent.Diagnostics.Count));

        var request = new CanonicalRouteRequest(
            Capability: StageCapabilityMap.ForStage(stage),
            Complexity: complexity,
            Tier: active.Tier,
            RequiredCapabilities: ResolveCapabilities(stage, prompt.TaskType),
            HasImages: prompt.Messages.Any(message => message.HasImages),
            EstimatedPromptTokens: EstimatePromptTokens(prompt),
            StageName: prompt.TaskType.ToString(),
            Mode: active.Mode,
            FixedModelId: active.FixedModelId,
            RequireStructuredOutput: false,
            ByokProvider: active.ByokProvider);

        var plan = _canonicalRouter.Route(request);
        if (plan.Succeeded && !string.IsNullOrWhiteSpace(plan.ModelId))
        {
            _logger.LogInformation(
                "Canonical router selected model. stage={Stage} complexity={Complexity} tier={Tier} provider={Provider} model={Model}",
                stage,
                complexity,
                active.Tier,
                plan.Provider,
                plan.ModelId);
            return plan.ModelId;
        }

        return null;
    }

    /// <summary>
    /// A template id containing 'repair' in any case wins over task type, so a Modify prompt with
    /// template 'Patch_Repair' gets 'json_repair' rather than 'patch_generation'.
    /// </summary>
    private static string ResolveStage(StructuredPrompt prompt)
    {
        if (prompt.TemplateId.Contains("repair", StringComparison.OrdinalIgnoreCase))
        {
            return "json_repair";
        }

        return prompt.TaskType switch
        {
            TaskType.Plan => "planning",
            TaskType.Modify => "patch_generation",
            TaskType.Review => "failure_diagnosis",
            _ => "final_summary"
        };
    }

    /// <summary>
    /// Order matters: json_repair is tested before Modify, so the repair case above needs only
    /// StructuredOutput. An ordinary Modify prompt needs CodePatch plus StructuredOutput, and
    /// everything else needs LongContext.
    /// </summary>
    private static IReadOnlyList<ModelCapability> ResolveCapabilities(string stage, TaskType taskType)
    {
        if (string.Equals(stage, "json_repair", StringComparison.OrdinalIgnoreCase)
            || string.Equals(stage, "intent_classification", StringComparison.OrdinalIgnoreCase))
        {
            return [ModelCapability.StructuredOutput];
        }

        if (taskType == TaskType.Modify || string.Equals(stage, "patch_generation", StringComparison.OrdinalIgnoreCase))
        {
            return [ModelCapability.CodePatch, ModelCapability.StructuredOutput];
        }

        return [ModelCapability.LongContext];
    }

    /// <summary>
    /// Four characters per token, floored at 1: 10 characters gives 2, and an empty prompt gives 1.
    /// </summary>
    private static int EstimatePromptTokens(StructuredPrompt prompt)
    {
        var characters = prompt.Messages.Sum(message => message.Content?.ToString()?.Length ?? 0);
        return Math.Max(1, characters / 4);
    }

    private static bool IsHardEdit(
        AgentIntent intent,
        EnterpriseModelRoutingPolicyOptions options)
    {
        var requiredPaths = PlanningTargetResolver.GetRequiredPaths(intent);
        // Floors keep low settings from loosening the test: a threshold of 0 or 1 still needs 2
        // paths, and the character threshold never drops below 4000.
        if (requiredPaths.Count >= Math.Max(2, options.HardEditScopeFileThreshold))
        {
            return true;
        }

        var totalContextChars = intent.RelevantSections.Sum(section => section.Content?.Length ?? 0);
        if (totalContextChars >= Math.Max(4000, options.HardEditContextCharThreshold))
        {
            return true;
        }

        // Objective and original input are searched together as plain substrings, so 'interfaces'
        // or 'renamed' also match.
        var probe = intent.Objective + "\n" + intent.OriginalInput;
        return ContainsCrossScopeHardEditLanguage(probe)
               || probe.Contains("rename", StringComparison.OrdinalIgnoreCase)
               || probe.Contains("signature", StringComparison.OrdinalIgnoreCase)
               || probe.Contains("interface", StringComparison.OrdinalIgnoreCase)
               || probe.Contains("contract", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsCrossScopeHardEditLanguage(string probe)
    {
        if (string.IsNullOrWhiteSpace(probe))
        {
            return false;
        }

        // 'across' is required first, then any scope word: 'update calls across services' matches,
        // 'update services' does not.
        if (!probe.Contains("across", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return probe.Contains("files", StringComparison.OrdinalIgnoreCase)
               || probe.Contains("file ", StringComparison.OrdinalIgnoreCase)
               || probe.Contains("repo", StringComparison.OrdinalIgnoreCase)
               || probe.Contains("repository", StringComparison.OrdinalIgnoreCase)
               || probe.Contains("project", StringComparison.OrdinalIgnoreCase)
               || probe.Contains("services", StringComparison.OrdinalIgnoreCase)
               || probe.Contains("controllers", StringComparison.OrdinalIgnoreCase)
               || probe.Contains("usages", StringComparison.OrdinalIgnoreCase)
               || probe.Contains("references", StringComparison.OrdinalIgnoreCase);
    }
}
