/*
 * Exposes the current publish context, possibly null, and pushes a new one, returning a
 * disposable.
 */
namespace GarneTo.Api.Core.Agent.Status;

public interface IAgentStatusContextAccessor
{
    AgentStatusPublishContext? Current { get; }

    IDisposable Push(AgentStatusPublishContext context);
}
