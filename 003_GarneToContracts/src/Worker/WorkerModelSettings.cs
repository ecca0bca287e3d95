/*
 * Declares the JSON shapes for a worker's readiness record, its health report and its model
 * settings, plus a fixed set of model role names. Each property carries an explicit camelCase JSON
 * name, so the wire format does not depend on the serializer's naming policy.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

public sealed record WorkerReadinessRecord(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("processId")] int ProcessId,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("launchNonceHash")] string LaunchNonceHash,
    [property: JsonPropertyName("startedAtUtc")] DateTimeOffset StartedAtUtc);

/// <summary>
/// ActiveWorkspaceId is the only nullable member, so a health report can omit a workspace while
/// every other field is required.
/// </summary>
public sealed record WorkerHealthResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("workerVersion")] string WorkerVersion,
    [property: JsonPropertyName("processId")] int ProcessId,
    [property: JsonPropertyName("activeWorkspaceId")] string? ActiveWorkspaceId,
    [property: JsonPropertyName("cloudStatus")] string CloudStatus,
    [property: JsonPropertyName("correlationId")] string CorrelationId);

public static class WorkerModelRoles
{
    /// <summary>
    /// The set matches case-insensitively, so "Plan" and "PLAN" both count as the "plan" role.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "understand",
        "investigate",
        "plan",
        "write",
        "review"
    };
}

/// <summary>
/// Every parameter has a default, so an empty JSON object or a no-argument construction gives
/// Version 1, UseRoleModels false and null Connections, Default, Roles and Instructions, which
/// readers must handle.
/// </summary>
public sealed record WorkerModelSettings(
    [property: JsonPropertyName("version")] int Version = 1,
    [property: JsonPropertyName("useRoleModels")] bool UseRoleModels = false,
    [property: JsonPropertyName("connections")] IReadOnlyList<WorkerProviderConnection>? Connections = null,
    [property: JsonPropertyName("default")] WorkerRoleModel? Default = null,
    [property: JsonPropertyName("roles")] IReadOnlyDictionary<string, WorkerRoleModel>? Roles = null,
    [property: JsonPropertyName("instructions")] WorkerInstructions? Instructions = null);
