/*
 * Runs an LLM investigation for one request. It can take an optional stream callback and an
 * optional steer callback whose result may be null, and both callbacks default to null.
 */
using System;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface ILlmInvestigationLoop
{
    Task<LlmInvestigationResult> InvestigateAsync(
        LlmInvestigationRequest request,
        Func<AgentStreamEvent, Task>? onStream = null,
        Func<Task<InvestigationSteerResult?>>? onSteer = null,
        CancellationToken cancellationToken = default);
}
