/*
 * Records a named prompt part's character length; Of returns null for null or empty text.
 */
namespace GarneTo.Api.Core.Agent.Models;

public sealed record ContextWindowSection(string Part, int Chars)
{
    public static ContextWindowSection? Of(string part, string? text)
    {
        return string.IsNullOrEmpty(text) ? null : new ContextWindowSection(part, text.Length);
    }
}
