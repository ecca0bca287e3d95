using System.Security.Claims;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Sdlc;
using GarneTo.Api.Infrastructure.Billing;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Controllers.Worker.Sdlc;

/// <summary>
/// One model round for an SDLC endpoint, under the caller's provider selection, model settings and
/// access tier, set up as criteria verification sets them up. One 60-second budget covers it.
/// </summary>
public sealed class SdlcModelReview(ILLMProviderFactory providers, IWorkerByokCredentialStore credentials, IAccessTierResolver tiers, ModelProviderRegistry registry)
{
    public async Task<T> ExecuteAsync<T>(ClaimsPrincipal user, string root, SdlcVerificationRequest request,
        Func<ILLMProvider, CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
    {
        // Settings are validated before any credential lookup or timer starts, so a bad request
        // fails without touching the provider.
        ModelSettingsValidator.Validate(request.ModelSettings);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One 60-second budget, linked to the caller's token, covers tier resolution and the whole
        // operation.
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        // With no selection, the default is the "deepseek" provider without an own key.
        var selection = request.ProviderSelection ?? new("deepseek", false);
        var settings = WorkerModelSettingsMapper.Map(request.ModelSettings, credentials);
        var providerKey = selection.UseOwnKey ? credentials.Get(selection.ProviderId) : null;
        // BYOK passes with either a stored credential for the provider or at least one connection
        // key in the mapped settings. Null settings count as zero keys.
        if (selection.UseOwnKey && string.IsNullOrWhiteSpace(providerKey) && (settings?.ConnectionApiKeys.Count ?? 0) <= 0) throw new SdlcProjectException("The selected BYOK credential is not available to this worker.");
        var subject = user.FindFirstValue(ClaimTypes.NameIdentifier) ?? user.FindFirstValue("sub");
        // A subject that is missing or not a GUID resolves the tier with no cloud user.
        var tier = await tiers.ResolveAsync(Guid.TryParse(subject, out var cloudUserId) ? cloudUserId : null, selection.UseOwnKey, selection.ProviderId, timeout.Token);
        if (!string.IsNullOrWhiteSpace(selection.ModelId))
        {
            if (!selection.UseOwnKey) throw new SdlcProjectException("Fixed model selection requires BYOK.");
            // A fixed model must match a BYOK-eligible registry profile that can chat or act
            // agentically. Model and provider are compared ignoring case, after trimming the
            // selection.
            if (!registry.GetProfiles().Any(profile => profile.ByokEligible && (profile.Capabilities.Contains(ModelCapability.Chat) || profile.Capabilities.Contains(ModelCapability.Agentic)) && string.Equals(profile.ModelId, selection.ModelId.Trim(), StringComparison.OrdinalIgnoreCase) && string.Equals(profile.Provider, selection.ProviderId.Trim(), StringComparison.OrdinalIgnoreCase))) throw new SdlcProjectException("The selected model is not available for this BYOK provider.");
            tier = tier with { Mode = RoutingMode.Fixed, FixedModelId = selection.ModelId, ByokProvider = selection.ProviderId };
        }
        // These scopes last until the awaited operation returns and are disposed in reverse order.
        // The provider is created and run while all three are in place.
        using var tierScope = AccessTierAmbientContext.Begin(tier);
        var agentRequest = new AgentRequest { ProviderSelection = new AgentProviderSelection { ProviderId = selection.ProviderId, UseOwnKey = selection.UseOwnKey, ApiKey = providerKey } };
        using var providerBinding = RunProviderBinding.Begin(agentRequest);
        using var settingsBinding = ModelSettingsAmbientContext.Begin(settings, selection.UseOwnKey, selection.ProviderId, root);
        return await operation(providers.Create(WorkerSdlcCriteriaController.VerificationProvider(selection, providerKey)), timeout.Token);
    }
}
