/*
 * Executes a list of plan steps for a session, given the available code sections and a local flag,
 * and returns an AgentResponse.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface IPlanExecutor
{
    /// <summary>
    /// taskId comes after cancellationToken, so a caller that supplies it positionally must pass
    /// every earlier argument too; a named argument avoids this. highRiskApprovalGranted is false
    /// unless set.
    /// </summary>
    Task<AgentResponse> ExecuteAsync(
        string sessionId,
        IReadOnlyList<PlanStep> steps,
        IReadOnlyList<CodeContextSection> availableSections,
        bool useLocal,
        IReadOnlyList<WorkspaceDiagnostic>? diagnostics = null,
        string? originalInput = null,
        string? workspaceRoot = null,
        bool highRiskApprovalGranted = false,
        ExecutionModePolicyContext? executionPolicy = null,
        Func<AgentStreamEvent, Task>? onStream = null,
        CancellationToken cancellationToken = default,
        string? taskId = null);
}
