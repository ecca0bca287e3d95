/*
 * Declares the contract for building a behaviour probe plan from the input, the request and the
 * available runtimes, and for explaining a finished proof step in plain text.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using GarneTo.Api.Contracts;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>Authors a bounded, structured probe for the required claim.</summary>
public interface IBehaviourProbeAuthor
{
    Task<BehaviourProbePlan?> CreateAsync(BehaviourProbeInput input, AgentRequest request, IReadOnlyList<ProbeRuntime> runtimes, CancellationToken token);
    Task<string?> ExplainAsync(BehaviourProbeInput input, AgentRequest request, ProofStep proof, CancellationToken token);
    /// <summary>
    /// Default implementation puts ExplainAsync's text into a ProofExplanation whose second value
    /// is null, and returns null when no text comes back.
    /// </summary>
    public async Task<ProofExplanation?> ExplainWithEvidenceAsync(BehaviourProbeInput input, AgentRequest request, ProofStep proof, CancellationToken token)
        => await ExplainAsync(input, request, proof, token) is { } text ? new(text, null) : null;
}
