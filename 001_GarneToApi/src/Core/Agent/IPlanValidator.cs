/*
 * Validates an execution envelope against an intent and returns a ValidationReport.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface IPlanValidator
{
    ValidationReport Validate(ExecutionEnvelope execution, AgentIntent intent);
}
