using System.Text.Json.Serialization;
 
namespace GarneTo.Api.Core.Agent.Models;
 
/// <summary>
/// Represents the result of a fix or generation operation.
/// Implements IAgentExecutionResult to allow unified handling in the agent loop.
/// </summary>
public record FixResult(
    [property: JsonPropertyName("content")] string Content) : IAgentExecutionResult;
