/*
 * Validation outcome read from the JSON fields content, isValid and issues, usable as an agent
 * execution result.
 */
namespace GarneTo.Api.Core.Agent.Models;

using System.Text.Json.Serialization;

public sealed record ValidationResult(
    [property: JsonPropertyName("content")]
    string Content,
    [property: JsonPropertyName("isValid")]
    bool IsValid,
    [property: JsonPropertyName("issues")] IReadOnlyList<string> Issues) : IAgentExecutionResult;
