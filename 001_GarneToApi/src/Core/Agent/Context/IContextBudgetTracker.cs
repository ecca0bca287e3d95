/*
 * Stores a context budget snapshot under a session key; TryGet's result is nullable.
 */
namespace GarneTo.Api.Core.Agent.Context;

public interface IContextBudgetTracker
{
    void Publish(string sessionKey, ContextBudgetSnapshot budget);

    ContextBudgetSnapshot? TryGet(string sessionKey);
}
