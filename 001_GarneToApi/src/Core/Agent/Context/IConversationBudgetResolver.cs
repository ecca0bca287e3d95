using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Context;

public interface IConversationBudgetResolver
{
    /// <summary>
    /// Returns the conversation token budget as an int for a nullable mode and a task type.
    /// </summary>
    int Resolve(string? mode, TaskType taskType);

    /// <summary>
    /// Describes the conversation budget in human-readable terms.
    /// </summary>
    string DescribeConversationBudget(string? mode, TaskType taskType);
}
