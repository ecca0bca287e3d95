/*
 * Classifies a failure from the task type, execution envelope, validation report and an optional
 * explicit error.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Recovery;

public interface IAgentFailureClassifier
{
    AgentFailureDetails Classify(
        TaskType taskType,
        ExecutionEnvelope execution,
        ValidationReport validation,
        string? explicitError = null);
}
