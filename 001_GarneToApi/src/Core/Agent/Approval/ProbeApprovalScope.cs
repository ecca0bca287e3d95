namespace GarneTo.Api.Core.Agent.Approval;

/// <summary>
/// One-time scope for configured deterministic-probe execution under `ask_first`.
/// <c>WorkspaceRoot</c> is the workspace the probe is allowed to run in.
/// </summary>
public sealed record ProbeApprovalScope(string WorkspaceRoot);
