/*
 * Performs a cursor edit request asynchronously and returns its edit response.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface ICursorEditService
{
    Task<CursorEditResponse> EditAsync(
        CursorEditRequest request,
        CancellationToken cancellationToken = default);
}
