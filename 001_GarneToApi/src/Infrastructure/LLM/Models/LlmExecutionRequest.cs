/*
 * Describes one model call: the task and prompt kinds, the template id, the messages, the model
 * name and optional tuning values such as the token cap, temperature and thinking level.
 * Properties are init-only, so WithModel and WithOverrides return a fresh copy rather than
 * mutating this one. The same message list reference is carried into the copy unless it is
 * replaced.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Infrastructure.LLM.Models;

public sealed class LlmExecutionRequest
{
    public TaskType TaskType { get; init; }

    public PromptType PromptType { get; init; } = PromptType.ExecutionPrompt;

    public string TemplateId { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty array, so callers can enumerate Messages without a null check.
    /// </summary>
    public IReadOnlyList<PromptMessage> Messages { get; init; } =
        Array.Empty<PromptMessage>();

    public string Model { get; init; } = string.Empty;

    /// <summary>
    /// Transport/profile capability, for example code_generation_complex. It
    /// intentionally remains separate from the user-facing TaskType model.
    /// </summary>
    public string? Capability { get; init; }

    public LlmExecutionProfile? Profile { get; init; }

    public bool IsRetry { get; init; }

    public LlmResponseFormat? ResponseFormat { get; init; }

    public int? MaxCompletionTokens { get; init; }

    public double? Temperature { get; init; }

    public ThinkingLevel? ThinkingLevel { get; init; }

    /// <summary>
    /// Copies every property and changes only Model.
    /// </summary>
    public LlmExecutionRequest WithModel(string model)
        => new()
        {
            TaskType = TaskType,
            PromptType = PromptType,
            TemplateId = TemplateId,
            Messages = Messages,
            Model = model,
            Capability = Capability,
            Profile = Profile,
            IsRetry = IsRetry,
            ResponseFormat = ResponseFormat,
            MaxCompletionTokens = MaxCompletionTokens,
            Temperature = Temperature,
            ThinkingLevel = ThinkingLevel
        };

    /// <summary>
    /// Unlike WithModel, this replaces the token cap, temperature and thinking level outright, so
    /// passing null clears a value instead of keeping the old one. Messages are kept only when the
    /// messages argument is null.
    /// </summary>
    public LlmExecutionRequest WithOverrides(string model, int? maxCompletionTokens,
        double? temperature, ThinkingLevel? thinkingLevel,
        IReadOnlyList<PromptMessage>? messages = null)
        => new()
        {
            TaskType = TaskType,
            PromptType = PromptType,
            TemplateId = TemplateId,
            Messages = messages ?? Messages,
            Model = model,
            Capability = Capability,
            Profile = Profile,
            IsRetry = IsRetry,
            ResponseFormat = ResponseFormat,
            MaxCompletionTokens = maxCompletionTokens,
            Temperature = temperature,
            ThinkingLevel = thinkingLevel
        };
}
