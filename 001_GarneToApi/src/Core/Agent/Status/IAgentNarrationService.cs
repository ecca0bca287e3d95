/*
 * Turns status events, command executions and checkpoints into description strings. A checkpoint's
 * changed files are optional.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Status;

public interface IAgentNarrationService
{
    string Describe(AgentStatusEvent statusEvent);
    string DescribeCommandExecution(AgentCommandExecutionEvent commandEvent);
    string DescribeCheckpoint(string checkpointId, IReadOnlyList<string>? changedFiles = null);
}
