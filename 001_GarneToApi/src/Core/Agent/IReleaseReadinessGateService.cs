/*
 * Evaluates a release readiness request asynchronously and returns a decision, with optional
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IReleaseReadinessGateService
{
    Task<ReleaseReadinessDecision> EvaluateAsync(
        ReleaseReadinessRequest request,
        CancellationToken cancellationToken = default);
}
