using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Contracts.Worker;

namespace GarneTo.Api.Controllers.Worker;

/// <summary>
/// Per-run history for the subprocess worker path.
/// </summary>
public interface ITransitionalWorkerRunHistoryService
{
    /// <summary>
    /// Unlike most members here, this cancellation token has no default and must be passed.
    /// </summary>
    Task<IReadOnlyList<AgentRunHistoryEntry>> List(string workspaceRoot, CancellationToken cancellationToken);
}
