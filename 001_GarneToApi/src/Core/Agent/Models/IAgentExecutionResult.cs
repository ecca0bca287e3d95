/*
 * An agent execution result exposes its content as a string.
 */
namespace GarneTo.Api.Core.Agent.Models;

public interface IAgentExecutionResult
{
    string Content { get; }
}
