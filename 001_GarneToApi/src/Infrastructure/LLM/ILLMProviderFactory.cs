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
}
