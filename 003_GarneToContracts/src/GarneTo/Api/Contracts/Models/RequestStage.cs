/*
 * Request stage values, serialized to JSON as member names rather than their integer values.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RequestStage
{
    Received,
    Planned,
    Executing,
    Completed,
    Failed,
    Intent,
    Plan,
    Planner,
    Planning,
    Investigate,
    Execute,
    Execution,
    Executor,
    Reconciliation,
    Finalization
}
