/*
 * Checks an execution envelope against the intent and returns a validation report.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface IAgentValidator
{
    ValidationReport Validate(ExecutionEnvelope execution, AgentIntent intent);
}
