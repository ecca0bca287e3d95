/*
 * Returns codebase retrieval results for a retrieval request, synchronously.
 */
namespace GarneTo.Api.Core.Agent;

public interface ICodebaseRetrievalService
{
    CodebaseRetrievalResult Retrieve(CodebaseRetrievalRequest request);
}
