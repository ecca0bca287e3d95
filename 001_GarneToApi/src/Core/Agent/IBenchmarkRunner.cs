/*
 * Runs a benchmark request asynchronously and returns its response.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IBenchmarkRunner
{
    Task<BenchmarkRunResponse> RunAsync(
        BenchmarkRunRequest request,
        CancellationToken cancellationToken = default);
}
