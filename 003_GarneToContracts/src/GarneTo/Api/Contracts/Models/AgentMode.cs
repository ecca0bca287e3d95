/*
 * Agent modes, serialized to JSON by member name rather than numeric value.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgentMode
{
    Planning,
    Executing,
    Agent,
    Ask,
    Author,
    Chat,
    Execute,
    Execution,
    Interactive,
    Plan
}
