/*
 * Layout selector that makes no model call and always completes with null, meaning no layout
 * preference.
 */
namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>Null Object fallback: expresses no layout preference.</summary>
public sealed class NullScaffoldLayoutSelector : IScaffoldLayoutSelector
{
    public static readonly NullScaffoldLayoutSelector Instance = new();

    public Task<string?> SelectAsync(string objective, CancellationToken cancellationToken = default) =>
        Task.FromResult<string?>(null);
}
