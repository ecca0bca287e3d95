/*
 * Model generation request bound to a cloud run and idempotency key; omitted options default to
 * null or false, and JsonResponse defaults to true.
 */
using System.Collections.Generic;

namespace GarneTo.Contracts.Cloud;

public sealed record ModelGenerateRequest(
    string Capability,
    IReadOnlyList<ModelMessage> Messages,
    string CloudRunId,
    string IdempotencyKey,
    int? MaxOutputTokens = null,
    string? Complexity = null,
    bool RequiresVision = false,
    bool Stream = false,
    string? Reasoning = null,
    bool JsonResponse = true);
