/*
 * Recursively copies a read-only JsonElement into a new mutable JsonNode tree, rebuilding objects
 * and arrays and wrapping each scalar as a JsonValue.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarneTo.Api.Core.Agent;

internal static class LastValueJson
{
    public static JsonObject Object(JsonElement value)
    {
        // Any input that is not an object, such as an array, makes this cast throw.
        return (JsonObject)Node(value);
    }

    public static JsonNode Node(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                var nextObject = new JsonObject();
                foreach (var property in value.EnumerateObject())
                {
                    // The indexer overwrites, so a repeated property name keeps only its last
                    // value.
                    nextObject[property.Name] = Node(property.Value);
                }
                return nextObject;
            case JsonValueKind.Array:
                var nextArray = new JsonArray();
                foreach (var item in value.EnumerateArray())
                {
                    nextArray.Add(Node(item));
                }
                return nextArray;
            default:
                return JsonValue.Create(value)!;
        }
    }
}
