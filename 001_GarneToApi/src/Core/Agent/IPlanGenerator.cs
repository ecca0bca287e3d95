/*
 * Generates a plan response from an intent. It can stream events through an optional callback and
 * honours a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface IPlanGenerator
{
    Task<AgentResponse> GenerateAsync(AgentIntent intent, Func<AgentStreamEvent, Task>? onStream = null, CancellationToken cancellationToken = default);
}
