/*
 * Builds the decision prompt text from session state, optionally adding the latest failure.
 */
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Runtime;

namespace GarneTo.Api.Core.Agent.Decision;

public interface IAgentDecisionPromptBuilder
{
    string Build(AgentSessionState state, AgentFailureDetails? latestFailure = null);
}
