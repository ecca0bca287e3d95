/*
 * Maps an optional mode name and a task type to a context budget policy.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Context;

public interface IContextBudgetPolicyResolver
{
    ContextBudgetPolicy Resolve(string? mode, TaskType taskType);
}
