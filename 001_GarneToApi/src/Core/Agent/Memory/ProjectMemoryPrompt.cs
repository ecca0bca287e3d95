using System.Text;
using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Memory;

/// <summary>
/// The project memory's two wire shapes — what the worker prompt carries, and what the keeper LLM
/// answers with — plus their parsing.
/// </summary>
public static class ProjectMemoryPrompt
{
    /// <summary>Everything in the prompt section — the index of the rest is enough past this.</summary>
    public const int MaxCharacters = 48_000;

    /// <summary>The memories' bodies while they fit in <paramref name="maxCharacters"/>; the rest as an index.</summary>
    public static string? Render(IReadOnlyList<ProjectMemoryEntry> entries, int maxCharacters = MaxCharacters)
    {
        // Null rather than empty, so callers can put in their own placeholder.
        if (entries.Count == 0)
        {
            return null;
        }

        var builder = new StringBuilder();
        var overflow = new List<ProjectMemoryEntry>();
        foreach (var entry in entries)
        {
            var section = $"## {entry.Name} ({entry.Type}) — {entry.Description}\n{entry.Body}\n\n";
            // Each entry is measured on its own, so a long one goes to the index while smaller
            // ones after it may still fit; order within the bodies follows the input.
            if (builder.Length + section.Length > maxCharacters)
            {
                overflow.Add(entry);
            }
            else
            {
                builder.Append(section);
            }
        }

        if (overflow.Count > 0)
        {
            builder.AppendLine("More memories (index only):");
            foreach (var entry in overflow)
            {
                builder.AppendLine($"- {entry.Name} ({entry.Type}) — {entry.Description}");
            }
        }

        // Trims the blank line left after the last section.
        return builder.ToString().TrimEnd();
    }

    public static IReadOnlyList<ProjectMemoryOperation> ReadOperations(JsonElement answer)
    {
        if (answer.ValueKind != JsonValueKind.Object || !answer.TryGetProperty("operations", out var array)
            || array.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var operations = new List<ProjectMemoryOperation>();
        // At most 20 items per answer are looked at; extras are ignored, not reported.
        foreach (var item in array.EnumerateArray().Take(20))
        {
            // Gives null for a missing, non-string or non-object value, so one malformed item
            // cannot throw.
            string? String(string property) =>
                item.ValueKind == JsonValueKind.Object && item.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString()
                    : null;

            var op = String("op")?.Trim().ToLowerInvariant();
            var name = String("name")?.Trim();
            // Invalid ops or names are dropped here; body, description and type are checked later
            // by the store.
            if (op is not ("add" or "update" or "delete") || !FileProjectMemoryStore.IsValidName(name))
            {
                continue;
            }

            operations.Add(new ProjectMemoryOperation(
                op,
                name!,
                String("description"),
                String("type")?.Trim().ToLowerInvariant(),
                String("body")));
        }

        return operations;
    }
}
