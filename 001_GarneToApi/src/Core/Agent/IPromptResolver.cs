/*
 * Resolves a structured prompt for an intent and task type. It also builds a retry prompt from the
 * original prompt, the failed execution and its validation report.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface IPromptResolver
{
    StructuredPrompt Resolve(AgentIntent intent, TaskType taskType);

    StructuredPrompt CreateRetryPrompt(
        AgentIntent intent,
        TaskType taskType,
        StructuredPrompt originalPrompt,
        ExecutionEnvelope failedExecution,
        ValidationReport report);
}
