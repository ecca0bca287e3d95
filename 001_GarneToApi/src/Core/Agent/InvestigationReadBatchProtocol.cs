/*
 * Turns a model decision that may carry a batch of tool_calls into a list of single tool-call
 * decisions, one per entry, so batched and single decisions can be handled alike. Input without a
 * batch passes through as a one-element list, while decisions that mix a batch with a single tool
 * or a non-tool_call action, or whose entries name anything but the listed read tools, throw.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarneTo.Api.Core.Agent;

public static class InvestigationReadBatchProtocol
{
    /// <summary>
    /// Upper bound on batch entries; the runner checks the same limit again before executing.
    /// </summary>
    public const int MaximumCalls = 6;

    public static IReadOnlyList<JsonElement> Split(JsonElement decision)
    {
        // A non-object, or an object with no tool_calls, such as a final answer or a single call,
        // is returned unchanged.
        if (decision.ValueKind != JsonValueKind.Object || !decision.TryGetProperty("tool_calls", out var calls))
            return [decision];
        // An absent action is allowed; any action other than "tool_call", or a top-level "tool"
        // next to tool_calls, throws.
        if (decision.TryGetProperty("action", out var action) &&
            (action.ValueKind != JsonValueKind.String || action.GetString() != "tool_call") ||
            decision.TryGetProperty("tool", out _))
            throw new InvalidDataException("Use either a single tool call, an independent tool_calls batch, or a final answer; do not combine them.");
        // For example, an empty array or seven entries throws.
        if (calls.ValueKind != JsonValueKind.Array || calls.GetArrayLength() is < 1 or > MaximumCalls)
            throw new InvalidDataException("tool_calls must contain between one and six independent read-only calls.");

        var results = new List<JsonElement>();
        foreach (var item in calls.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object ||
                !item.TryGetProperty("tool", out var tool) ||
                tool.ValueKind != JsonValueKind.String ||
                !IsIndependentRead(tool.GetString() ?? "") ||
                !item.TryGetProperty("arguments", out var arguments) ||
                arguments.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Every tool_calls entry must name a supported independent read tool and object arguments. Writes and commands require a separate turn.");

            // Each entry rebuilds from the whole decision, so other top-level properties carry
            // into every single call.
            var single = LastValueJson.Object(decision);
            single.Remove("tool_calls");
            single["action"] = "tool_call";
            single["tool"] = tool.GetString();
            single["arguments"] = LastValueJson.Node(arguments);
            results.Add(JsonSerializer.SerializeToElement(single));
        }
        return results;
    }

    public static bool IsIndependentRead(string tool) => tool is "read_file" or "search_files"
        or "find_references" or "get_symbols" or "list_files";
}
