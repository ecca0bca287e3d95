/*
 * Takes the raw request, the parsed intent and an initial canonical summary. It may return a
 * replacement summary, and a null result gives the caller no replacement.
 */
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface IIntentFallbackClassifier
{
    Task<CanonicalIntentSummary?> ClassifyAsync(
        AgentRequest request,
        AgentIntent parsedIntent,
        CanonicalIntentSummary initialSummary,
        CancellationToken cancellationToken = default);
}
