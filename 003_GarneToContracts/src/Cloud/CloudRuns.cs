/*
 * Immutable record contracts for a cloud run: the start response, heartbeat and completion
 * requests, settlement, and an insufficient-credits reply, with credit amounts held as long
 * values.
 */
namespace GarneTo.Contracts.Cloud;

public sealed record CloudRunResponse(string CloudRunId, string Status, long ReservedCredits, long AvailableCredits, string CorrelationId);
public sealed record HeartbeatRequest(string CloudRunId);
/// <summary>
/// Cancelled defaults to false when omitted.
/// </summary>
public sealed record CompleteCloudRunRequest(string CloudRunId, string IdempotencyKey, bool Cancelled = false);
public sealed record CloudRunSettlement(string CloudRunId, string Status, long SpentCredits, long RefundedCredits, long AvailableCredits);
public sealed record InsufficientCreditsResponse(long AvailableCredits, long RequiredCredits);
