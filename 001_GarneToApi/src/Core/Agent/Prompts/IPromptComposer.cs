/*
 * Asynchronously composes a prompt for an agent request under an optional mode.
 */
using GarneTo.Api.Contracts;

namespace GarneTo.Api.Core.Agent.Prompts;

public interface IPromptComposer
{
    Task<PromptCompositionResult> ComposeAsync(
        AgentRequest request,
        string? mode,
        CancellationToken cancellationToken = default);
}
