/*
 * Holds a chat message whose content is sent as text: strings as they are, other objects as JSON.
 */
namespace GarneTo.Api.Core.Agent.Models;

using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class PromptMessage
{
    public string Role { get; init; } = string.Empty;

    public object Content { get; init; } = new();

    /// <summary>
    /// Parts is left out of JSON when it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PromptContentPart>? Parts { get; init; }

    [JsonIgnore]
    public bool HasImages => Parts?.Any(part => part.Type == PromptContentPartType.Image) == true;

    [JsonIgnore]
    public IReadOnlyList<ContextWindowSection>? Sections { get; init; }

    public string ContentAsWireText(JsonSerializerOptions options)
    {
        return Content switch
        {
            string text => text,
            var value => JsonSerializer.Serialize(value, options),
        };
    }
}
