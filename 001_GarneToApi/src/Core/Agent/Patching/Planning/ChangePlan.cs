/*
 * Holds one planned code change as init-only data: the objective and request it came from, user
 * constraints, the target file and language, the operations to perform, the files and symbols
 * expected to change, allowed strategies, limits on the resulting diff, and whether clarification
 * or an LLM fallback is involved.
 */
namespace GarneTo.Api.Core.Agent.Patching.Planning;

public sealed class ChangePlan
{
    public string Objective { get; init; } = string.Empty;
    public string OriginalUserRequest { get; init; } = string.Empty;
    public IReadOnlyList<string> UserConstraints { get; init; } = [];
    public string TargetPath { get; init; } = string.Empty;
    public string Language { get; init; } = string.Empty;
    public IReadOnlyList<ChangePlanOperation> Operations { get; init; } = [];
    public IReadOnlyList<string> ExpectedFiles { get; init; } = [];
    public IReadOnlyList<string> ExpectedSymbols { get; init; } = [];
    public IReadOnlyList<string> AllowedStrategies { get; init; } = [];
    /// <summary>
    /// Defaults to an instance with every limit at zero and every flag false, so it is non-null
    /// unless an initializer sets it to null.
    /// </summary>
    public ChangePlanCoverageRequirement CoverageRequirement { get; init; } = new();
    public bool RequiresClarification { get; init; }
    public string? ClarificationMessage { get; init; }
    public bool UsesLlmFallback { get; init; }
}

public sealed class ChangePlanCoverageRequirement
{
    public int MinAddedLines { get; init; }
    public int MinHunkCount { get; init; }
    public int MaxChangedLines { get; init; }
    public bool AllowFullFileRewrite { get; init; }
    public bool RequireExpectedSymbolTouch { get; init; }
}
