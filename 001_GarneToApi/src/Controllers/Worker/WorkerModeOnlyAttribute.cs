/*
 * Lets worker endpoints run only when WorkerInferenceModePolicy.Resolve accepts three inputs: the
 * development-environment flag, the cloud gateway's Enabled flag and the
 * WorkerDevelopment:DirectInference setting. When Resolve rejects them by throwing
 * InvalidOperationException, the action is skipped and a 404 with the code worker_mode_disabled is
 * returned.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Contracts.Common;

namespace GarneTo.Api.Controllers.Worker;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class WorkerModeOnlyAttribute : ActionFilterAttribute
{
    public override async Task OnActionExecutionAsync(
        ActionExecutingContext context,
        ActionExecutionDelegate next)
    {
        // Services are fetched from RequestServices on each request because attribute instances
        // cannot receive constructor injection.
        var gateway = context.HttpContext.RequestServices
            .GetRequiredService<IOptions<CloudGatewayOptions>>()
            .Value;
        var configuration = context.HttpContext.RequestServices
            .GetRequiredService<IConfiguration>();
        var environment = context.HttpContext.RequestServices
            .GetRequiredService<IHostEnvironment>();

        try
        {
            // The resolved mode is discarded; only whether Resolve throws matters. A missing
            // DirectInference key reads as false through GetValue<bool>.
            _ = WorkerInferenceModePolicy.Resolve(
                environment.IsDevelopment(),
                gateway.Enabled,
                configuration.GetValue<bool>(
                    "WorkerDevelopment:DirectInference"));
        }
        catch (InvalidOperationException)
        {
            // Setting Result and returning without calling next() short-circuits the pipeline.
            // Exceptions of other types are not caught here.
            context.Result = new NotFoundObjectResult(new ApiError(
                "worker_mode_disabled",
                "The versioned Worker API is available only in local Worker mode.",
                context.HttpContext.TraceIdentifier));
            return;
        }

        await next();
    }
}
