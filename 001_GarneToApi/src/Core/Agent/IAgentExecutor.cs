using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Runs a structured prompt through the model and reads the reply into the result its task type expects.
/// </summary>
public interface IAgentExecutor
{
    /// <summary>
    /// With allowFallback, a failed model call is tried once more on the other provider tier.
    /// </summary>
    Task<ExecutionEnvelope> ExecuteAsync(
        StructuredPrompt prompt,
        AgentIntent intent,
        bool useLocal = false,
        int attempt = 0,
        Func<AgentStreamEvent, Task>? onStream = null,
        CancellationToken cancellationToken = default,
        bool allowFallback = true);

    /// <summary>
    /// Runs a modify prompt and parses its edits without applying them; abbreviated (placeholder)
    /// search text is refused with an exception.
    /// </summary>
    Task<ExecutionEnvelope> ExecuteModifyParseOnlyAsync(
        StructuredPrompt prompt,
        AgentIntent intent,
        bool saveDebugArtifact,
        int attempt,
        CancellationToken cancellationToken);
}
