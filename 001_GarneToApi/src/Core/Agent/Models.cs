/*
 * Immutable records carry data between agent stages: a prompt input that pairs an envelope with an
 * intent, a scope resolution outcome, a provider and model pair, and a codebase retrieval request
 * with its result chunks. Request defaults allow semantic search and cap results at eight snippets
 * of at most 4,000 characters. Results and chunks default their mode or source to lexical.
 */
namespace GarneTo.Api.Core.Agent;

public sealed record CanonicalPromptInput(
    Models.CanonicalRequestEnvelope Envelope,
    Models.AgentIntent Intent);

public sealed record CanonicalScopeResolutionResult(
    Models.CanonicalRequestEnvelope Envelope,
    Models.AgentScopeDecision ScopeDecision,
    string Source,
    bool ResolverInvoked);

public sealed record RoutedModel(
    string Provider,
    string Model);

public sealed record CodebaseRetrievalRequest
{
    public string SessionId { get; init; } = string.Empty;

    public string WorkspaceRoot { get; init; } = string.Empty;

    public string Objective { get; init; } = string.Empty;

    public Models.TaskType TaskType { get; init; }

    public string IntentKind { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> ScopeFiles { get; init; } = [];

    public bool AllowSemanticSearch { get; init; } = true;

    public int MaxResults { get; init; } = 8;

    public int MaxSnippetChars { get; init; } = 4_000;

    /// <summary>
    /// Left unset, the value is 0.
    /// </summary>
    public double MinRelevanceScore { get; init; }
}

public sealed record CodebaseRetrievalResult
{
    public string Query { get; init; } = string.Empty;

    public string Mode { get; init; } = "lexical";

    public IReadOnlyList<CodebaseRetrievedChunk> Chunks { get; init; } = [];

    public int EstimatedTokenBudgetUsed { get; init; }
}

public sealed record CodebaseRetrievedChunk
{
    public string Path { get; init; } = string.Empty;

    public int StartLine { get; init; }

    public int EndLine { get; init; }

    public double Score { get; init; }

    public string Reason { get; init; } = string.Empty;

    public string Snippet { get; init; } = string.Empty;

    public string Source { get; init; } = "lexical";
}
