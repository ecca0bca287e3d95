/*
 * Contract for sharing a task type's token budget among context categories, scoring how important
 * an item is, and compressing content toward a token target.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Context;

public interface IContextOperatingSystem
{
    /// <summary>
    /// One allocation overload takes explicit budget requests and the other takes context
    /// providers; both return an allocation result.
    /// </summary>
    ContextAllocationResult Allocate(TaskType taskType, IReadOnlyList<ContextBudget> requests);

    ContextAllocationResult Allocate(TaskType taskType, IReadOnlyList<IContextProvider> providers);

    int ResolveTotalBudget(TaskType taskType);

    IReadOnlyList<ContextBudget> GetDefaultProfile(TaskType taskType);

    /// <summary>
    /// Planner confidence is nullable, and item metadata is optional with a null default.
    /// </summary>
    ImportanceScore ComputeImportance(
        ContextCategory category,
        string itemIdentifier,
        string taskObjective,
        IReadOnlyList<string> dependencyChain,
        double? plannerConfidence,
        IReadOnlyDictionary<string, string>? itemMetadata = null);

    string Compress(
        string content,
        ContextCategory category,
        CompressionStrategy strategy,
        int targetTokens);
}
