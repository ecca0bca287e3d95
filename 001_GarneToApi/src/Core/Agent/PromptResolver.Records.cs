/*
 * Nests private records that pair an agent intent, or a list of code context sections, with a
 * prompt context budget summary, plus an indexed section wrapper and the contract modes for
 * modifications.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Context;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Classifies user intents and resolves optimal context packages per intent.
/// </summary>
public sealed partial class PromptResolver : IPromptResolver
{
    private sealed record CanonicalizedPromptIntent(
        AgentIntent Intent,
        PromptContextBudgetSummary BudgetSummary);

    private sealed record BudgetedPromptContext(
        IReadOnlyList<CodeContextSection> Sections,
        PromptContextBudgetSummary Summary);

    private readonly record struct IndexedPromptSection(
        int Index,
        CodeContextSection Section,
        ContextCategory Category);

    /// <summary>
    /// Declared public inside the resolver, so code outside it refers to this enum as
    /// PromptResolver.ModifyContractMode.
    /// </summary>
    public enum ModifyContractMode
    {
        LockedSnippetScopedEdit,
        LocalizedMultiEdit,
        FileScopedRefactor,
        PlannerRequired,
        NewFileContract,
        ScaffoldContract,
        WholeFileRewriteContract
    }
}
