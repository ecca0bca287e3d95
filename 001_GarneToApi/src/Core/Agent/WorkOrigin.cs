/*
 * Works out where a request's work comes from. A continuation started by a task other than Fix
 * counts as other work, and a resumed run carries its earlier work untouched only when it is not
 * such a continuation.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

internal static class WorkOrigin
{
    /// <summary>
    /// This is true only when a continuation names an origin other than Fix. A null request,
    /// continuation or origin gives false.
    /// </summary>
    public static bool ContinuesOtherWork(AgentRequest? request)
        => request?.Continuation?.OriginTaskType is { } origin && origin != TaskType.Fix;

    /// <summary>How the request's work arrives: a resumed run carries its earlier work untouched.</summary>
    public static WorkOriginExpression Express(AgentRequest request)
        => new(request.ResumedFromPause && !ContinuesOtherWork(request));

    public static TaskType? OriginOf(AgentRequest? request, TaskType? thisRun)
        => request?.Continuation?.OriginTaskType ?? thisRun;
}

internal sealed record WorkOriginExpression(bool ResumesUntouched);
