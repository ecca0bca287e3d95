/*
 * Picks a target path for an objective from a list of candidate paths asynchronously, and returns
 * null when it chooses none.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GarneTo.Api.Core.Agent;

public interface IModifyTargetResolver
{
    Task<string?> ResolveAsync(
        string objective,
        IReadOnlyList<string> candidatePaths,
        CancellationToken cancellationToken = default);
}
