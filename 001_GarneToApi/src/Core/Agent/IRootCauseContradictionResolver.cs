/*
 * Takes an objective, the concluded sites, a proposed target and candidate causes, and
 * asynchronously returns an adjudicated string or null.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GarneTo.Api.Core.Agent;

public interface IRootCauseContradictionResolver
{
    Task<string?> AdjudicateAsync(
        string objective,
        IReadOnlyList<string> concludedSites,
        string proposedTarget,
        IReadOnlyList<RootCauseCandidate> candidates,
        CancellationToken cancellationToken = default);
}
