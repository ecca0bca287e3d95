/*
 * Categories of context a budget is split among; SystemRules is the zero default.
 */
namespace GarneTo.Api.Core.Agent.Context;

public enum ContextCategory
{
    SystemRules,
    ScopeFiles,
    Investigation,
    Retrieval,
    Diagnostics,
    PreviousResponse,
    Memory,
    Symbols,
    DependencyImpact,
    DistilledKnowledge,
}
