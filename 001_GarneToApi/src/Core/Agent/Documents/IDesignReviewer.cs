/*
 * Reviews a document at a given path against an objective, using the LLM provider the caller
 * passes in.
 */
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Documents;

public interface IDesignReviewer
{
    Task<DesignReview> ReviewAsync(
        string objective,
        string documentPath,
        string document,
        ILLMProvider provider,
        CancellationToken cancellationToken);
}
