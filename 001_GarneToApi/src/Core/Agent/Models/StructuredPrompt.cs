/*
 * Bundles what one model call needs: task, template, prompt type, messages, execution profile and
 * budget summaries.
 */
namespace GarneTo.Api.Core.Agent.Models;

using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Infrastructure.LLM;

public sealed class StructuredPrompt
{
    public TaskType TaskType { get; init; }

    public string TemplateId { get; init; } = string.Empty;

    /// <summary>
    /// If unset, the prompt type is ExecutionPrompt and the completion cap is 1200 tokens.
    /// </summary>
    public PromptType PromptType { get; init; } = PromptType.ExecutionPrompt;

    public int MaxCompletionTokens { get; init; } = 1200;

    /// <summary>
    /// Messages default to an empty array.
    /// </summary>
    public IReadOnlyList<PromptMessage> Messages { get; init; } = Array.Empty<PromptMessage>();

    public LlmExecutionProfile ExecutionProfile { get; init; }

    public PromptContextBudgetSummary? ContextBudgetSummary { get; init; }

    public bool IsRetry { get; init; }

    public string? Mode { get; init; }

    public EffectivePromptSummary? PromptSummary { get; init; }

    public ContextBudgetSnapshot? ContextBudget { get; init; }
}
