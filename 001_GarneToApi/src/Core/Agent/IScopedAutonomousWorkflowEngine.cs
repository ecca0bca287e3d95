/*
 * Runs the scoped autonomous workflow from a single context object and returns an AgentResponse
 * asynchronously. The cancellation token is optional.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Observability;
using GarneTo.Api.Core.Agent.Runtime;

namespace GarneTo.Api.Core.Agent;

public interface IScopedAutonomousWorkflowEngine
{
    Task<AgentResponse> RunAsync(
        ScopedAutonomousWorkflowContext context,
        CancellationToken cancellationToken = default);
}
