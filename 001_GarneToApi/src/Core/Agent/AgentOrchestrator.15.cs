namespace GarneTo.Api.Core.Agent
{
    public sealed partial class AgentOrchestrator : IAgentOrchestrator
    {
    }
}
