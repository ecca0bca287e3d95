namespace GarneTo.Api.Core.Agent.Models;

public sealed partial class ModelProviderRegistry
{
    /// <summary>True when the profile lists every required capability; none required passes.</summary>
    private static bool HasCapabilities(ModelProfile profile, IEnumerable<ModelCapability>? required) =>
        required is null || required.All(profile.Capabilities.Contains);
}
