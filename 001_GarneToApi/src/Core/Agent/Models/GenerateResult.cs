/*
 * Holds a generation result as either free text or a list of typed content blocks, with JSON names
 * on every property so a model's structured reply can be read into it. BuildUserContent turns
 * either form into the single string shown to the user.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
 
namespace GarneTo.Api.Core.Agent.Models;

/// <summary>
/// Represents the result of a generation/implementation operation.
/// </summary>
public sealed class GenerateResult : IAgentExecutionResult
{
    [JsonPropertyName("mode")]
    public string? Mode { get; init; }

    [JsonPropertyName("title")]
    public string? Title { get; init; }

    [JsonPropertyName("content")]
    public string Content { get; init; } = string.Empty;

    [JsonPropertyName("blocks")]
    public IReadOnlyList<GenerateContentBlock> Blocks { get; init; } = [];

    public GenerateResult()
    {
    }

    public GenerateResult(string content)
    {
        Content = content;
    }

    public bool HasStructuredBlocks => Blocks.Count > 0;

    /// <summary>
    /// Non-blank Content wins outright, even when blocks are also present. With no content and no
    /// blocks, the method returns an empty string.
    /// </summary>
    public string BuildUserContent()
    {
        if (!string.IsNullOrWhiteSpace(Content))
        {
            return Content;
        }

        if (!HasStructuredBlocks)
        {
            return string.Empty;
        }

        // For example, blank Content, null Mode, a Title of "  " and one block serialize as
        // {"mode":"direct_answer","title":null,"blocks":[...]}, with each block written under its
        // attribute names.
        var structured = new Dictionary<string, object?>
        {
            ["mode"] = string.IsNullOrWhiteSpace(Mode) ? "direct_answer" : Mode,
            ["title"] = string.IsNullOrWhiteSpace(Title) ? null : Title,
            ["blocks"] = Blocks,
        };

        return JsonSerializer.Serialize(structured);
    }
}
 
/// <summary>
/// Represents a single content block within a generated response.
/// </summary>
public sealed class GenerateContentBlock
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = string.Empty;

    [JsonPropertyName("tone")]
    public string? Tone { get; init; }

    [JsonPropertyName("text")]
    public string? Text { get; init; }

    [JsonPropertyName("style")]
    public string? Style { get; init; }

    [JsonPropertyName("items")]
    public IReadOnlyList<string>? Items { get; init; }

    [JsonPropertyName("language")]
    public string? Language { get; init; }

    [JsonPropertyName("title")]
    public string? Title { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("content")]
    public string? Content { get; init; }

    /// <summary>
    /// Columns and rows are left out of serialized output when null. The other nullable block
    /// fields are written as null under the default serializer options.
    /// </summary>
    [JsonPropertyName("columns")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Columns { get; init; }

    [JsonPropertyName("rows")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<IReadOnlyList<string>>? Rows { get; init; }
}
