/*
 * A composer that yields an empty prompt: its single shared instance, reachable only through
 * Instance because the constructor is private, returns the given mode with no text, sections or
 * sources and a token estimate of zero.
 */
using GarneTo.Api.Contracts;

namespace GarneTo.Api.Core.Agent.Prompts;

public sealed class NullPromptComposer : IPromptComposer
{
    public static readonly NullPromptComposer Instance = new();

    private NullPromptComposer()
    {
    }

    public Task<PromptCompositionResult> ComposeAsync(AgentRequest request, string mode, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new PromptCompositionResult
        {
            Mode = mode,
            PromptText = string.Empty,
            Sections = Array.Empty<PromptSection>(),
            Sources = Array.Empty<PromptSourceDiagnostics>(),
            EstimatedPromptTokens = 0
        });
    }
}
