/*
 * Gives context-window and per-request token budgets for an optional model, plus per-profile
 * completion caps.
 */
namespace GarneTo.Api.Infrastructure.LLM;

public interface IModelTokenLimitResolver
{
    int GetContextWindowTokens(string? model = null);

    int GetPerRequestBudgetTokens(string? model = null);

    int GetProfileMaxCompletionTokens(LlmExecutionProfile profile);
}
