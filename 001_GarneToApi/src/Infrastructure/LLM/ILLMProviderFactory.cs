namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>Creates a provider for a model tier.</summary>
public interface ILLMProviderFactory
{
    ILLMProvider Create(bool useLocal);

    /// <summary>Resolve a provider for one execution. <see cref="LlmProviderSelection.ProviderId"/>
    /// names the user's provider, <see cref="LlmProviderSelection.Profile"/> is the evaluated
    /// tier, and <see cref="LlmProviderSelection.PreferredModel"/> optionally overrides the model.
    /// Factories that already produce a correctly-bound provider simply ignore the extra details.</summary>
    public ILLMProvider Create(LlmProviderSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        // Either the flag or the provider id "local" selects the local tier; PreferredModel,
        // Profile and ApiKey are dropped here.
        var useLocal = selection.UseLocal ||
                       string.Equals(selection.ProviderId, "local", StringComparison.OrdinalIgnoreCase);
        return Create(useLocal);
    }

    /// <summary>
    /// The provider one role of a request's run uses: the request's own provider choice (and its model
    /// when the user brings a key) at the role's profile, as <see cref="ModelRoles"/> names it.
    /// </summary>
    public ILLMProvider CreateForRole(GarneTo.Api.Contracts.AgentRequest request, LlmExecutionProfile role) =>
        Create(LlmProviderSelectionResolver.Resolve(request.UseLocal, role, request.ProviderSelection,
            preferredModel: request.ProviderSelection?.UseOwnKey == true ? request.ProviderSelection.ModelId : null));
}
