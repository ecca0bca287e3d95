/*
 * Produces an inline suggestion response for one request asynchronously, with optional
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IInlineSuggestionService
{
    Task<InlineSuggestionResponse> SuggestAsync(
        InlineSuggestionRequest request,
        CancellationToken cancellationToken = default);
}
