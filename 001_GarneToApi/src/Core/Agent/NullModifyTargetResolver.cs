/*
 * A resolver that never picks a target: every call completes at once with null, whatever the
 * objective or candidates.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class NullModifyTargetResolver : IModifyTargetResolver
{
    public static readonly NullModifyTargetResolver Instance = new();

    public Task<string?> ResolveAsync(
        string objective,
        IReadOnlyList<string> candidatePaths,
        CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);
}
