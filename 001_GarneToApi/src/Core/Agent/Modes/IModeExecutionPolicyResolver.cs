/*
 * Maps an optional mode and a task type to an execution policy.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Modes;

public interface IModeExecutionPolicyResolver
{
    ModeExecutionPolicy Resolve(string? mode, TaskType taskType);
}
