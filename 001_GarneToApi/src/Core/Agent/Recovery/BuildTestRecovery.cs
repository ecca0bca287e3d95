/*
 * Immutable records describe a build-and-test recovery run: the request that starts it, the
 * context for one numbered attempt, a single repair outcome, and the final result with its
 * diagnostics and observations.
 */
using GarneTo.Api.Core.Agent.Diagnostics;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// When callers omit them, MaxRepairAttempts defaults to one and DryRunValidation defaults to
/// false.
/// </summary>
public sealed record BuildTestRecoveryRequest(
    string TaskId,
    string WorkspaceRoot,
    IReadOnlyList<string> ChangedFiles,
    IReadOnlyList<string> ApprovedScope,
    IReadOnlyList<string> ValidationToolNames,
    int MaxRepairAttempts = 1,
    bool DryRunValidation = false);

public sealed record BuildTestRecoveryContext(
    IReadOnlyList<string> ChangedFiles,
    IReadOnlyList<string> ApprovedScope,
    IReadOnlyList<DiagnosticMessage> Diagnostics,
    int AttemptNumber);

public sealed record BuildTestRepairResult(bool Repaired, string Message);

/// <summary>
/// Succeeded and Blocked are separate flags, so both can be false at once.
/// </summary>
public sealed record BuildTestRecoveryResult(
    bool Succeeded,
    bool Blocked,
    int RepairAttempts,
    IReadOnlyList<DiagnosticMessage> Diagnostics,
    IReadOnlyList<string> Observations,
    string Message);
