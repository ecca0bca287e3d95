/*
 * Runs either a single evaluation request or a whole golden task corpus. Both paths return the
 * same AgentEvaluationResponse type and take an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IEvaluationRunner
{
    Task<AgentEvaluationResponse> RunAsync(AgentEvaluationRequest request, CancellationToken cancellationToken = default);

    Task<AgentEvaluationResponse> RunCorpusAsync(GoldenTaskCorpusRunRequest request, CancellationToken cancellationToken = default);
}
