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

/// <summary>The profile each role of a run asks its provider for.</summary>
public static class ModelRoles
{
    /// <summary>Judging and verifying evidence: structured answers, as the criteria verifier asks for.</summary>
    public const LlmExecutionProfile Verification = LlmExecutionProfile.Structured;
}
