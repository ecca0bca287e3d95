/*
 * Splits a prompt's reported token count across named parts of the context window. Measure sizes
 * each message by the character length of its serialized wire form. It credits system messages
 * wholly to "system", labeled sections to their own parts and any leftover characters to "task".
 * It then shares the tokens in proportion to those characters. IsWorkingContext tells whether any
 * message carries section labels.
 */
using System.Text.Json;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Context;

public sealed record ContextWindowPartTokens(string Part, int Tokens);

public sealed record ContextWindowReading(int UsedTokens, int WindowTokens, IReadOnlyList<ContextWindowPartTokens> Parts)
{
    public DateTimeOffset MeasuredAt { get; init; } = DateTimeOffset.UtcNow;
}

public static class ContextWindowComposition
{
    private static readonly JsonSerializerOptions WireOptions = new(JsonSerializerDefaults.Web);

    public static bool IsWorkingContext(IReadOnlyList<PromptMessage>? messages)
    {
        // A null list yields false, because the null-conditional result is compared with true.
        return messages?.Any(message => message.Sections is not null) == true;
    }

    public static IReadOnlyList<ContextWindowPartTokens> Measure(IReadOnlyList<PromptMessage>? messages, int promptTokens)
    {
        if (messages is null || messages.Count == 0 || promptTokens <= 0)
            return Array.Empty<ContextWindowPartTokens>();

        var chars = new Dictionary<string, long>(StringComparer.Ordinal);
        void Add(string part, long count)
        {
            if (count > 0) chars[part] = chars.GetValueOrDefault(part) + count;
        }

        foreach (var message in messages)
        {
            // Measure the full wire shape of each message.
            int messageChars = message.ContentAsWireText(WireOptions).Length;

            if (string.Equals(message.Role, "system", StringComparison.OrdinalIgnoreCase))
            {
                Add("system", messageChars);
                continue;
            }

            long labeled = 0;
            foreach (var section in message.Sections ?? Array.Empty<ContextWindowSection>())
            {
                Add(section.Part, section.Chars);
                labeled += section.Chars;
            }
            // Unlabeled content counts as the task itself.
            Add("task", Math.Max(0L, messageChars - labeled));
        }

        long total = chars.Values.Sum();
        if (total <= 0) return Array.Empty<ContextWindowPartTokens>();

        // Integer division floors each share; for example, 100 tokens over a 2:1 character split
        // gives 66 and 33.
        var parts = chars.Select(entry => new ContextWindowPartTokens(
            entry.Key, (int)(promptTokens * entry.Value / total))).ToList();
        int remainder = promptTokens - parts.Sum(part => part.Tokens);
        if (remainder != 0)
        {
            // The rounding remainder goes to the largest part so the shares sum to promptTokens;
            // in the example, 66 becomes 67.
            var largest = parts.OrderByDescending(part => part.Tokens).First();
            parts[parts.IndexOf(largest)] = largest with { Tokens = largest.Tokens + remainder };
        }
        // Zero-token parts are dropped and the rest are sorted largest first.
        return parts.Where(part => part.Tokens > 0).OrderByDescending(part => part.Tokens).ToArray();
    }
}
