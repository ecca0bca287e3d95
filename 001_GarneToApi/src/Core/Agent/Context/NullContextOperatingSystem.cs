/*
 * Grants every context request or provider exactly the tokens it asks for or estimates, with
 * nothing truncated or compressed, so context budgeting is in effect switched off. Both Allocate
 * overloads build their allocations lazily and pass them to one helper, which materialises them
 * and fills in the totals. The other members return fixed neutral answers: an unlimited budget, an
 * empty profile, midpoint importance scores and content left unchanged. The single shared instance
 * holds no state.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Context;

public sealed class NullContextOperatingSystem : IContextOperatingSystem
{
    /// <summary>
    /// The constructor is private, so this field is the only instance.
    /// </summary>
    public static readonly NullContextOperatingSystem Instance = new();

    private NullContextOperatingSystem() { }

    public ContextAllocationResult Allocate(
        TaskType taskType,
        IReadOnlyList<ContextBudget> requests) =>
        CreateNeutralResult(requests.Select(r => new ContextAllocation
        {
            Category = r.Category,
            AllocatedTokens = r.MaxTokens,
            RequestedTokens = r.MaxTokens,
            Truncated = false,
            Compressed = false,
            OriginalTokens = r.MaxTokens
        }));

    /// <summary>
    /// Each provider's estimate fills the allocated, requested and original counts alike, so the
    /// allocation always equals the request.
    /// </summary>
    public ContextAllocationResult Allocate(
        TaskType taskType,
        IReadOnlyList<IContextProvider> providers) =>
        CreateNeutralResult(providers.Select(p =>
        {
            var tokens = p.GetEstimatedTokens();
            return new ContextAllocation
            {
                Category = p.Category,
                AllocatedTokens = tokens,
                RequestedTokens = tokens,
                Truncated = false,
                Compressed = false,
                OriginalTokens = tokens
            };
        }));

    /// <summary>
    /// int.MaxValue stands for no limit on the total budget.
    /// </summary>
    public int ResolveTotalBudget(TaskType taskType) => int.MaxValue;

    public IReadOnlyList<ContextBudget> GetDefaultProfile(TaskType taskType) => Array.Empty<ContextBudget>();

    /// <summary>
    /// Every factor is fixed at the midpoint 0.5 except planner confidence, which is passed through
    /// when given: 0.8 stays 0.8, and null becomes 0.5.
    /// </summary>
    public ImportanceScore ComputeImportance(
        ContextCategory category,
        string itemIdentifier,
        string? taskObjective,
        IReadOnlyList<string> dependencyChain,
        double? plannerConfidence,
        IReadOnlyDictionary<string, string>? itemMetadata = null) =>
        new()
        {
            TaskRelevance = 0.5,
            Recency = 0.5,
            DependencyImpact = 0.5,
            ValidationCriticality = 0.5,
            PlannerConfidence = plannerConfidence ?? 0.5
        };

    /// <summary>
    /// The content is returned unchanged, whatever the strategy and target size.
    /// </summary>
    public string Compress(string content, ContextCategory category, CompressionStrategy strategy, int targetTokens) =>
        content;

    private static ContextAllocationResult CreateNeutralResult(IEnumerable<ContextAllocation> allocations)
    {
        // ToList runs the lazy Select once, so each provider's GetEstimatedTokens is called only
        // once, even though the list is summed twice below.
        var list = allocations.ToList();
        // TotalBudget is the allocated sum rather than ResolveTotalBudget's int.MaxValue, so the
        // result always reports an exact fit: requests of 300 and 700 give 1000 for both totals,
        // and an empty input gives 0 for both.
        return new ContextAllocationResult
        {
            Allocations = list,
            TotalAllocatedTokens = list.Sum(a => a.AllocatedTokens),
            TotalBudget = list.Sum(a => a.AllocatedTokens),
            TotalCompressedTokens = 0,
            TotalTruncatedTokens = 0
        };
    }
}
