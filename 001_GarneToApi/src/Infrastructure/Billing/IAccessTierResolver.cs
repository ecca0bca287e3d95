/*
 * Resolves ActiveRouting asynchronously from an optional user id, a Byok flag and a Byok provider.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Infrastructure.Billing;

public interface IAccessTierResolver
{
    Task<ActiveRouting> ResolveAsync(
        Guid? userId,
        bool isByok,
        string byokProvider,
        CancellationToken cancellationToken);
}
