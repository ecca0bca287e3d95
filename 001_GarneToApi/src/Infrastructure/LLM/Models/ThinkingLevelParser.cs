/*
 * Maps text to a ThinkingLevel, ignoring case and surrounding spaces; null or unmatched text
 * yields the fallback.
 */
namespace GarneTo.Api.Infrastructure.LLM.Models;

public static class ThinkingLevelParser
{
    public static ThinkingLevel Parse(string? value, ThinkingLevel fallback = ThinkingLevel.Medium)
    {
        return Enum.TryParse<ThinkingLevel>((value ?? string.Empty).Trim(), ignoreCase: true, out var level) ? level : fallback;
    }
}
