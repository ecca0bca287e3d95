using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// ContextOS: centralized context memory operating system.
/// Manages token budgets per category, enforces allocation policies,
/// compresses/summarizes context when needed, and scores importance.
/// </summary>
public interface IContextOperatingSystem
{
    /// <summary>
    /// Allocate context tokens across a set of context requests within the total budget.
    /// Priority-based: higher importance items are preserved, lower ones compressed/truncated.
    /// </summary>
    ContextAllocationResult Allocate(
        TaskType taskType,
        IReadOnlyList<ContextBudget> requests);

    /// <summary>
    /// Allocate context using registered providers.
    /// Each provider reports its estimated token cost; the OS enforces budgets
    /// and compresses providers that exceed their category allocation.
    /// </summary>
    ContextAllocationResult Allocate(
        TaskType taskType,
        IReadOnlyList<IContextProvider> providers);

    /// <summary>
    /// Resolve the total token budget for a given task type.
    /// </summary>
    int ResolveTotalBudget(TaskType taskType);

    /// <summary>
    /// Get the default budget profile for a task type.
    /// </summary>
    IReadOnlyList<ContextBudget> GetDefaultProfile(TaskType taskType);

    /// <summary>
    /// Compute importance score for a context item based on task relevance heuristics.
    /// </summary>
    ImportanceScore ComputeImportance(
        ContextCategory category,
        string itemIdentifier,
        string taskObjective,
        IReadOnlyList<string> dependencyChain,
        double? plannerConfidence,
        IReadOnlyDictionary<string, string>? itemMetadata = null);

    /// <summary>
    /// Compress content by summarizing, collapsing, or reducing detail.
    /// Returns compressed text within the token budget.
    /// </summary>
    string Compress(
        string content,
        ContextCategory category,
        CompressionStrategy strategy,
        int targetTokens);
}
