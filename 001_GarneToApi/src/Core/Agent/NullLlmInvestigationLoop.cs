namespace GarneTo.Api.Core.Agent;

/// <summary>
/// The investigation loop with no solver behind it — the default when
/// no API key is configured. Every caller treats the empty state (a
/// rejected request, an unreachable model) exactly like this, so the
/// product keeps its already-investigated evidence path with none of
/// the wiring.
/// </summary>
public sealed class NullLlmInvestigationLoop : ILlmInvestigationLoop
{
    /// <summary>
    /// Shared single instance; the type holds no state, so one object can serve every caller.
    /// </summary>
    public static readonly NullLlmInvestigationLoop Instance = new();

    /// <summary>
    /// Private so that Instance is the only way to obtain the loop.
    /// </summary>
    private NullLlmInvestigationLoop()
    {
    }

    // Nothing is observed and nothing is asked — the model-authored
    // fix still happens, exactly as it would with empty grounding.
    public Task<LlmInvestigationResult> InvestigateAsync(
        LlmInvestigationRequest request,
        Func<Contracts.Models.AgentStreamEvent, Task>? onStream = null,
        Func<Task<InvestigationSteerResult>>? onSteer = null,
        CancellationToken cancellationToken = default)
        => Task.FromResult(LlmInvestigationResult.Empty);
}
