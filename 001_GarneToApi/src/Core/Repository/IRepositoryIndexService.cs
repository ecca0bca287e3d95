/*
 * Exposes an index snapshot synchronously and an async refresh that takes a cancellation token.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Repository;

public interface IRepositoryIndexService
{
    RepositoryIndexSnapshot GetSnapshot();

    Task RefreshAsync(CancellationToken cancellationToken = default);
}
