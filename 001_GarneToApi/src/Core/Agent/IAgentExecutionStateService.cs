/*
 * Per-session execution state: Start sets an initial step, Update sets the step and running flag,
 * and Complete takes an optional step.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IAgentExecutionStateService
{
    AgentExecutionState GetState(string sessionId);
    AgentExecutionState Start(string sessionId, int currentStep = 0);
    AgentExecutionState Update(string sessionId, int currentStep, bool isRunning);
    AgentExecutionState Complete(string sessionId, int? currentStep = null);
}
