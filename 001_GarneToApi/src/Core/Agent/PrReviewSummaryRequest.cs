/*
 * Input to IPrReviewSummaryService.Generate: the original request, its intent, the agent response,
 * and scope and changed file lists. Every member except Request defaults to a new empty value.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class PrReviewSummaryRequest
{
    public AgentRequest? Request { get; init; }

    public AgentIntent Intent { get; init; } = new();

    public AgentResponse Response { get; init; } = new();

    public IReadOnlyList<string> ScopeFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ChangedFiles { get; init; } = Array.Empty<string>();
}
