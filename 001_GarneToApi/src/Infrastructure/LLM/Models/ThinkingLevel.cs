/*
 * Thinking levels in ascending order, None as 0 up to Max as 4.
 */
namespace GarneTo.Api.Infrastructure.LLM.Models;

public enum ThinkingLevel
{
    None,
    Low,
    Medium,
    High,
    Max
}
