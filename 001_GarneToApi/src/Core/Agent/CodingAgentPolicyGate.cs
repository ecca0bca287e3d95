/*
 * Decides whether the coding agent may run a command, touch a path or use a model, and picks the
 * default model for a task. CodingAgentPolicyGate passes the three evaluations straight to
 * IAgentPolicyControlService. For the default model it first resolves an id from the routing and
 * DeepSeek options, then evaluates that id through the same service. NullCodingAgentPolicyGate is
 * a shared singleton that returns freshly constructed decisions and fixed model ids without
 * consulting any options.
 */
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Pairs the resolved model id with its policy decision; Allowed only reads Policy.Allowed.
/// </summary>
public sealed class ModelPolicyDecision
{
    public string ModelId { get; init; } = string.Empty;
    public AgentPolicyDecision Policy { get; init; } = new();
    public bool Allowed => Policy.Allowed;
}

public interface ICodingAgentPolicyGate
{
    AgentPolicyDecision EvaluateCommand(string command, string arguments, string workingDirectory);
    AgentPolicyDecision EvaluatePath(string path);
    AgentPolicyDecision EvaluateModel(string modelId);
    ModelPolicyDecision EvaluateDefaultModel(bool useLocal, TaskType? taskType, string? promptType = null);
}

public sealed class CodingAgentPolicyGate : ICodingAgentPolicyGate
{
    private readonly IAgentPolicyControlService _policyControlService;
    private readonly ModelRoutingOptions _modelRoutingOptions;
    private readonly DeepSeekOptions _deepSeekOptions;

    public CodingAgentPolicyGate(
        IAgentPolicyControlService policyControlService,
        Microsoft.Extensions.Options.IOptions<ModelRoutingOptions> modelRoutingOptions,
        Microsoft.Extensions.Options.IOptions<DeepSeekOptions> deepSeekOptions)
    {
        _policyControlService = policyControlService;
        // The option values are read once here and this instance keeps those objects.
        _modelRoutingOptions = modelRoutingOptions.Value;
        _deepSeekOptions = deepSeekOptions.Value;
    }

    public AgentPolicyDecision EvaluateCommand(string command, string arguments, string workingDirectory)
        => _policyControlService.EvaluateCommand(command, arguments, workingDirectory);

    public AgentPolicyDecision EvaluatePath(string path)
        => _policyControlService.EvaluatePath(path);

    public AgentPolicyDecision EvaluateModel(string modelId)
        => _policyControlService.EvaluateModel(modelId);

    public ModelPolicyDecision EvaluateDefaultModel(bool useLocal, TaskType? taskType, string? promptType = null)
    {
        // The id returned is exactly the one evaluated, so the decision always matches the model
        // reported.
        var modelId = ResolveDefaultModel(useLocal, taskType, promptType);
        return new ModelPolicyDecision
        {
            ModelId = modelId,
            Policy = EvaluateModel(modelId),
        };
    }

    /// <summary>
    /// Falls back in steps. Local use returns "local-default" without reading options. Otherwise a
    /// blank routed id falls to the trimmed DeepSeek DefaultModel, and a blank DefaultModel falls
    /// to "deepseek-fast". Example: Modify with prompt type "broad-refactor" and an empty
    /// HardEditModel resolves to DeepSeek's default.
    /// </summary>
    private string ResolveDefaultModel(bool useLocal, TaskType? taskType, string? promptType)
    {
        if (useLocal)
        {
            return "local-default";
        }

        // Hard edit routing applies only to Validate and Modify; Plan always uses the planner
        // model whatever the prompt type, and a null task type falls to the standard model.
        var modelId = taskType switch
        {
            TaskType.Plan => _modelRoutingOptions.PlannerModel,
            TaskType.Validate when IsHardPrompt(promptType) => _modelRoutingOptions.HardEditModel,
            TaskType.Modify when IsHardPrompt(promptType) => _modelRoutingOptions.HardEditModel,
            _ => _modelRoutingOptions.StandardExecutionModel,
        };

        if (!string.IsNullOrWhiteSpace(modelId))
        {
            return modelId.Trim();
        }

        return string.IsNullOrWhiteSpace(_deepSeekOptions.DefaultModel)
            ? "deepseek-fast"
            : _deepSeekOptions.DefaultModel.Trim();
    }

    /// <summary>
    /// This is a case-insensitive substring test, so "HardEdit" or "broadScope" count as hard. A
    /// null or blank prompt type never does.
    /// </summary>
    private static bool IsHardPrompt(string? promptType)
    {
        return !string.IsNullOrWhiteSpace(promptType)
               && (promptType.Contains("hard", StringComparison.OrdinalIgnoreCase)
                   || promptType.Contains("broad", StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Every evaluation returns a new AgentPolicyDecision with its default values. EvaluateDefaultModel
/// repeats the local and last-resort literals but ignores taskType and promptType.
/// </summary>
public sealed class NullCodingAgentPolicyGate : ICodingAgentPolicyGate
{
    public static readonly NullCodingAgentPolicyGate Instance = new();

    private NullCodingAgentPolicyGate()
    {
    }

    public AgentPolicyDecision EvaluateCommand(string command, string arguments, string workingDirectory)
        => new();

    public AgentPolicyDecision EvaluatePath(string path)
        => new();

    public AgentPolicyDecision EvaluateModel(string modelId)
        => new();

    public ModelPolicyDecision EvaluateDefaultModel(bool useLocal, TaskType? taskType, string? promptType = null)
        => new()
        {
            ModelId = useLocal ? "local-default" : "deepseek-fast",
            Policy = new AgentPolicyDecision(),
        };
}
