namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>
/// Null Object fallback: always answers "web".
/// </summary>
public sealed class NullScaffoldPlatformSelector : IScaffoldPlatformSelector
{
    /// <summary>
    /// Always answers "web", which is also the model selector's fallback.
    /// </summary>
    public static readonly NullScaffoldPlatformSelector Instance = new();

    public Task<string> SelectAsync(string objective, CancellationToken cancellationToken = default) =>
        Task.FromResult("web");
}
