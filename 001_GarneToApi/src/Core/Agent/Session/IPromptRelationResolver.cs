/*
 * Resolves how a new agent request relates to the existing session context, which may be null. The
 * answer is one of six continuation modes.
 */
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Session;

public enum ContinuationMode
{
    NewTask,
    ActiveContinuation,
    NarrowedContinuation,
    ArtifactUpdate,
    BranchFromPrior,
    ClarificationResponse
}

public interface IPromptRelationResolver
{
    Task<ContinuationMode> ResolveAsync(GarneTo.Api.Contracts.AgentRequest request, SessionContextRecord? existingContext, CancellationToken cancellationToken = default);
}
