/*
 * Provides shared helpers for worker controllers. One maps endpoint exceptions to status-coded
 * ApiError bodies, and one decodes slashes inside route ids.
 */
using Microsoft.AspNetCore.Mvc;
using GarneTo.Contracts.Common;

namespace GarneTo.Api.Controllers.Worker;

public abstract class WorkerControllerSupport : ControllerBase
{
    protected ActionResult Error(WorkerEndpointException exception) =>
        StatusCode(
            exception.StatusCode,
            new ApiError(
                exception.Code,
                exception.Message,
                HttpContext.TraceIdentifier));

    /// <summary>
    /// The match is case-insensitive, so "a%2fb" and "a%2Fb" both become "a/b".
    /// </summary>
    protected static string RouteId(string value) =>
        value.Replace("%2F", "/", StringComparison.OrdinalIgnoreCase);
}
