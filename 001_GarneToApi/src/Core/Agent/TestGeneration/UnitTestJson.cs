using System.Text.Json;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>Reading the model's JSON answers for unit-test writing.</summary>
public static class UnitTestJson
{
    /// <summary>The named property when it is a string, else null.</summary>
    public static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>The string items of the named array; anything else reads as an empty list.</summary>
    public static IReadOnlyList<string> List(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).ToList()
            : [];

    /// <summary>The outermost JSON object of a reply, or null when it holds none.</summary>
    public static JsonElement? Parse(string? text)
    {
        if (!JsonResponseExtractor.TryExtractCompleteJsonObject(text, out var json, out _)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
