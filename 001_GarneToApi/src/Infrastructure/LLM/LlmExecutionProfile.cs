namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// A profile sets the completion cap through IModelTokenLimitResolver.
/// </summary>
public enum LlmExecutionProfile
{
    Fast,
    Reasoning,
    Structured,
    StreamingNarration
}
