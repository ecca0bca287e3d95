using GarneTo.Api.Contracts;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.RunBoundary;

/// <summary>Every run starts from zero: the per-run counters of the previous run are cleared.</summary>
public static class FromZeroWorkingTree
{
    public static void ApplyToCurrentRun(AgentRequest request) =>
        Patching.ModifyStructuralBridge.ResetRun();
}

/// <summary>Binds the request's own provider key (bring your own key) to the run.</summary>
public static class ByokCredentialBinding
{
    public static void BindFromRequest(IByokCredentialAccessor byok, string runId, AgentRequest request)
    {
        var selection = request.ProviderSelection;
        if (selection is null || !selection.UseOwnKey || string.IsNullOrWhiteSpace(selection.ApiKey))
        {
            return;
        }

        byok.Set(selection.ProviderId, selection.ApiKey!);
        byok.Select(selection.ProviderId);
    }
}
