using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using GarneTo.Api.Core.Sdlc;
using GarneTo.Contracts.Common;

namespace GarneTo.Api.Controllers.Worker.Sdlc;

/// <summary>
/// Asks the shared project authority before an action on a project that has a Cloud identity. The
/// action is the SdlcPermission on the method, else on the controller; the stage is the route's key.
/// A project kept only locally (no CloudProjectId) is not asked about.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class SdlcCloudAuthorizeAttribute : Attribute, IAsyncActionFilter
{
    private const string IdentityKey = "sdlc-cloud-identity";

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var http = context.HttpContext;
        var slug = context.RouteData.Values["slug"] as string;
        var workspaceId = context.ActionArguments.TryGetValue("workspaceId", out var value) ? value as string : null;
        var services = http.RequestServices;
        Guid? projectId = null;
        if (slug is not null && workspaceId is not null)
        {
            // An unknown workspace or project is left to the action, which reports it in its own way.
            try
            {
                var root = services.GetRequiredService<ITransitionalWorkerWorkspaceService>().RequireRoot(workspaceId);
                projectId = services.GetRequiredService<SdlcProjectService>().Get(root, slug)?.Project.CloudProjectId;
            }
            catch (Exception ex) when (ex is WorkerEndpointException or SdlcProjectException) { }
        }
        if (projectId is { } id)
        {
            var cloud = services.GetService<SdlcCloudClient>();
            if (cloud is null)
            {
                context.Result = new ObjectResult(new ApiError("sdlc_cloud_access", "The shared-project authorization service is unavailable.", http.TraceIdentifier)) { StatusCode = 503 };
                return;
            }
            try
            {
                http.Items[IdentityKey] = await cloud.AuthorizeAsync(id, Permission(context), context.RouteData.Values["key"] as string, http.RequestAborted);
            }
            catch (SdlcCloudAccessException ex)
            {
                context.Result = new ObjectResult(new ApiError("sdlc_cloud_access", ex.Message, http.TraceIdentifier)) { StatusCode = ex.Status };
                return;
            }
        }
        await next();
    }

    /// <summary>
    /// The name an action is recorded under: the identity the authority verified, else the name the
    /// request gives, else the signed-in user's.
    /// </summary>
    public static string Actor(HttpContext context, string? requested) =>
        (context.Items[IdentityKey] as SdlcCloudIdentity)?.Name
        ?? (string.IsNullOrWhiteSpace(requested) ? context.User.Identity?.Name : requested.Trim())
        ?? throw new SdlcProjectException("Say who is acting.");

    private static string Permission(ActionExecutingContext context) =>
        context.ActionDescriptor is ControllerActionDescriptor action
            ? (action.MethodInfo.GetCustomAttribute<SdlcPermissionAttribute>() ?? action.ControllerTypeInfo.GetCustomAttribute<SdlcPermissionAttribute>())?.Action ?? "read"
            : "read";
}
