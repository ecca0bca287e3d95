namespace GarneTo.Contracts.Cloud;

/// <summary>
/// Request to open a cloud run reservation.
/// </summary>
public sealed record OpenCloudRunRequest(
    string IdempotencyKey,
    string? TaskKind = null,
    string? Complexity = null,
    string? WorkerRunId = null);
