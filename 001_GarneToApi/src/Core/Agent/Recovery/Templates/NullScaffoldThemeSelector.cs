/*
 * A theme selector that never picks a theme: SelectAsync returns an already completed task holding
 * null, shared through one static Instance.
 */
namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>Null Object fallback: expresses no theme preference.</summary>
public sealed class NullScaffoldThemeSelector : IScaffoldThemeSelector
{
    public static readonly NullScaffoldThemeSelector Instance = new();

    public Task<string?> SelectAsync(string objective, CancellationToken cancellationToken = default) =>
        Task.FromResult<string?>(null);
}
