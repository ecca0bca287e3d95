/*
 * Gives the transitional Worker endpoints their shared pieces: a pump that interleaves heartbeats
 * into an async event stream, a validator that rejects bad model settings, middleware that gates
 * requests, the task-service contract and a run-history service. The validator stops at the first
 * problem it finds and throws a WorkerEndpointException with status 400. The middleware admits a
 * request only if it passes two checks in order: the loopback check, then the launch secret. Run
 * history is answered directly by the session context engine.
 */
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.OutputCaching;
using Microsoft.Extensions.Options;
using GarneTo.Api.Controllers;
using GarneTo.Api.Core.Agent.Session;
using GarneTo.Contracts.Common;
using GarneTo.Contracts.Worker;

namespace GarneTo.Api.Controllers.Worker;

internal static class EventStreamHeartbeat
{
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Writes each item as it arrives and calls heartbeat whenever interval passes with no item, so
    /// an idle stream still sends traffic. For example, with a 15 s interval and an item that takes
    /// 40 s, two heartbeats go out, at about 15 s and 30 s, and then the item is written.
    /// </summary>
    public static async Task PumpAsync<T>(
        IAsyncEnumerable<T> items,
        Func<T, Task> write,
        Func<Task> heartbeat,
        TimeSpan interval,
        CancellationToken cancellationToken)
    {
        await using var enumerator = items.GetAsyncEnumerator(cancellationToken);
        // Only one move is ever pending. A heartbeat does not restart it, so the same task is
        // raced again on the next pass.
        Task<bool>? next = enumerator.MoveNextAsync().AsTask();
        try
        {
            while (true)
            {
                // A fresh delay is created on each pass, so the interval is measured from the last
                // item or heartbeat. It is linked to the caller's token so that cancellation also
                // ends the wait.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var completed = await Task.WhenAny(next, Task.Delay(interval, idle.Token)).ConfigureAwait(false);
                if (!ReferenceEquals(completed, next))
                {
                    // The delay can win because the caller cancelled rather than because time ran
                    // out. In that case this throws instead of sending a heartbeat.
                    cancellationToken.ThrowIfCancellationRequested();
                    await heartbeat().ConfigureAwait(false);
                    continue;
                }

                // Stops the pending delay timer now that an item has arrived.
                await idle.CancelAsync().ConfigureAwait(false);
                var moved = await next.ConfigureAwait(false);
                if (!moved)
                    break;
                await write(enumerator.Current).ConfigureAwait(false);
                next = enumerator.MoveNextAsync().AsTask();
            }
        }
        finally
        {
            // Runs when write, heartbeat or cancellation ends the loop early. Waiting here keeps
            // the enumerator from being disposed while a move is still running.
            if (next is not null && !next.IsCompleted)
            {
                // Any failure of that last move is dropped, so the exception that is already on
                // its way out is the one the caller sees.
                try { await next.ConfigureAwait(false); } catch { }
            }
        }
    }
}

public static class ModelSettingsValidator
{
    private static readonly HashSet<string> ConnectionKinds = new(StringComparer.OrdinalIgnoreCase)
        { "deepseek", "openai", "claude", "gemini", "openai-compatible" };
    private static readonly HashSet<string> ReasoningEfforts = new(StringComparer.OrdinalIgnoreCase)
        { "none", "low", "medium", "high" };

    /// <summary>
    /// A null settings object passes. Otherwise the checks run in this order: version, then
    /// connections, then the default role, then each named role.
    /// </summary>
    public static void Validate(WorkerModelSettings? settings)
    {
        if (settings is null)
            return;
        Invalid(settings.Version != 1, "modelSettings.version", "must be 1");

        // Collects connection ids case-insensitively. Duplicates are caught here, and the role
        // checks later look up connectionId values in this set.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (value, index) in (settings.Connections ?? []).Select((value, index) => (value, index)))
        {
            var path = $"modelSettings.connections[{index}]";
            Invalid(string.IsNullOrWhiteSpace(value.Id), $"{path}.id", "is required");
            Invalid(!ids.Add(value.Id), $"{path}.id", "must be unique");
            Invalid(!ConnectionKinds.Contains(value.Kind), $"{path}.kind", "is not supported");
            // Only openai-compatible connections are checked for a base URL and custom headers.
            // For other kinds those fields go unchecked.
            if (value.Kind.Equals("openai-compatible", StringComparison.OrdinalIgnoreCase))
            {
                Invalid(string.IsNullOrWhiteSpace(value.BaseUrl), $"{path}.baseUrl", "is required");
                if (!string.IsNullOrWhiteSpace(value.BaseUrl))
                    Invalid(!IsSafeBaseUrl(value.BaseUrl), $"{path}.baseUrl", "must use https or a localhost http URL");
                var headerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (header, headerIndex) in (value.CustomHeaders ?? []).Select((value, index) => (value, index)))
                {
                    var headerPath = $"{path}.customHeaders[{headerIndex}]";
                    Invalid(string.IsNullOrWhiteSpace(header.Name), $"{headerPath}.name", "is required");
                    // Header names must be unique within one connection, ignoring case. Blank
                    // names are reported by the line above, not as duplicates.
                    Invalid(!string.IsNullOrWhiteSpace(header.Name) && !headerNames.Add(header.Name), $"{headerPath}.name", "must be unique");
                    // Only a secret reference is required for each header. No literal header value
                    // is checked.
                    Invalid(string.IsNullOrWhiteSpace(header.ValueSecretRef), $"{headerPath}.valueSecretRef", "is required");
                }
            }
        }

        ValidateRole(settings.Default, "modelSettings.default", ids);
        foreach (var (role, roleModel) in settings.Roles ?? new Dictionary<string, WorkerRoleModel>())
        {
            // A role key must appear in WorkerModelRoles.All. Its model is then checked the same
            // way as the default role.
            Invalid(!WorkerModelRoles.All.Contains(role), $"modelSettings.roles.{role}", "is not a known role");
            ValidateRole(roleModel, $"modelSettings.roles.{role}", ids);
        }
    }

    private static void ValidateRole(WorkerRoleModel? role, string path, IReadOnlySet<string> connectionIds)
    {
        if (role is null)
            return;
        // The connection id is matched only when at least one connection is configured. With no
        // connections, any connectionId passes.
        if (!string.IsNullOrWhiteSpace(role.ConnectionId) && connectionIds.Count > 0)
            Invalid(!connectionIds.Contains(role.ConnectionId), $"{path}.connectionId", "does not name a configured connection");
        // A null temperature passes, and so do 0 and 2. A value of 2.5 or -0.1 fails.
        Invalid(role.Temperature is < 0 or > 2, $"{path}.temperature", "must be between 0 and 2");
        // A null limit passes, while 0 or any negative value fails.
        Invalid(role.MaxOutputTokens is <= 0, $"{path}.maxOutputTokens", "must be greater than 0");
        Invalid(role.ReasoningEffort is not null && !ReasoningEfforts.Contains(role.ReasoningEffort), $"{path}.reasoningEffort", "must be none, low, medium, or high");
        // A custom model needs a model id plus a context window and an output limit that are both
        // positive.
        if (role.CustomModel is not null)
        {
            Invalid(string.IsNullOrWhiteSpace(role.ModelId), $"{path}.modelId", "is required for a custom model");
            Invalid(role.CustomModel.ContextWindow <= 0, $"{path}.customModel.contextWindow", "must be greater than 0");
            Invalid(role.CustomModel.MaxOutputTokens <= 0, $"{path}.customModel.maxOutputTokens", "must be greater than 0");
        }
    }

    internal static bool IsSafeBaseUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            return false;
        if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return true;
        return uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && uri.IsLoopback;
    }

    /// <summary>
    /// The message joins the path and the detail, for example "modelSettings.version must be 1.".
    /// </summary>
    private static void Invalid(bool invalid, string path, string detail)
    {
        if (invalid)
            throw new WorkerEndpointException(400, "invalid_model_settings", $"{path} {detail}.");
    }
}

public sealed class TransitionalWorkerLoopbackMiddleware
{
    private readonly RequestDelegate _next;
    private readonly byte[] _expectedSecret;

    public TransitionalWorkerLoopbackMiddleware(RequestDelegate next, IOptions<WorkerLaunchOptions> launchOptions)
    {
        _next = next;
        // The expected secret is read from the options and encoded once, when the middleware is
        // built.
        _expectedSecret = Encoding.UTF8.GetBytes(launchOptions.Value.Secret);
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var remote = context.Connection.RemoteIpAddress;
        var host = context.Request.Host.Host;
        // Both the connection's remote address and the Host header must be loopback. A missing
        // remote address is rejected.
        if (remote is null || !IPAddress.IsLoopback(remote) || !IsLoopbackHost(host))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(new ApiError(
                "loopback_required",
                "The transitional Worker accepts loopback requests only.",
                context.TraceIdentifier));
            return;
        }

        var supplied = Encoding.UTF8.GetBytes(context.Request.Headers["X-GarneTo-Worker-Secret"].ToString());
        // Bytes are compared in fixed time, so the time taken does not depend on where the
        // supplied value first differs. Values of different lengths are rejected before the
        // comparison.
        if (supplied.Length != _expectedSecret.Length || !CryptographicOperations.FixedTimeEquals(supplied, _expectedSecret))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new ApiError(
                "worker_authentication_required",
                "The local Worker request is not authorized for this launch.",
                context.TraceIdentifier));
            return;
        }

        // Reached only after both checks pass.
        await _next(context);
    }

    /// <summary>
    /// Accepts "localhost" in any case, or a host that parses as a loopback IP address such as
    /// 127.0.0.1.
    /// </summary>
    private static bool IsLoopbackHost(string host) =>
        string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
        (IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address));
}

public interface ITransitionalWorkerTaskService
{
    WorkerTaskResponse Create(WorkerTaskCreateRequest request, string accessToken);

    /// <summary>
    /// By default this wraps the synchronous Create in a completed task. An implementation can
    /// override it to do real asynchronous work.
    /// </summary>
    Task<WorkerTaskResponse> CreateAsync(WorkerTaskCreateRequest request, string accessToken, CancellationToken cancellationToken)
        => Task.FromResult(Create(request, accessToken));

    WorkerTaskResponse Get(string taskId);
    WorkerTaskListResponse List(string? conversationId = null);
    WorkerTaskResponse Interject(string taskId, WorkerTaskInterjectionRequest request);
    WorkerTaskControlResponse Approve(string taskId, WorkerTaskDecisionRequest request);
    WorkerTaskControlResponse Reject(string taskId, WorkerTaskDecisionRequest request);
    WorkerTaskControlResponse Cancel(string taskId, WorkerTaskControlRequest request);
    WorkerTaskControlResponse Rollback(string taskId, WorkerTaskControlRequest request);
    /// <summary>
    /// Yields the events for one task. The endpoint can feed this sequence through
    /// EventStreamHeartbeat.PumpAsync.
    /// </summary>
    IAsyncEnumerable<WorkerTaskEvent> StreamEvents(string taskId, string? correlationId, CancellationToken cancellationToken);
    Task<WorkerRunListResponse> ListRuns(CancellationToken cancellationToken);
    Task<WorkerRunSummary> GetRun(string runId, CancellationToken cancellationToken);

    /// <summary>
    /// By default no report snapshot is available for any task.
    /// </summary>
    GarneTo.Contracts.Reporting.UserReportSnapshot? GetReportSnapshot(string taskId) => null;
}

public sealed class TransitionalWorkerRunHistoryService : ITransitionalWorkerRunHistoryService
{
    private readonly ISessionContextEngine _sessionContextEngine;

    public TransitionalWorkerRunHistoryService(ISessionContextEngine sessionContextEngine)
        => _sessionContextEngine = sessionContextEngine;

    /// <summary>
    /// Passes the workspace root and token straight to the session context engine and returns its
    /// result unchanged.
    /// </summary>
    public Task<IReadOnlyList<GarneTo.Api.Contracts.Models.AgentRunHistoryEntry>> List(
        string workspaceRoot, CancellationToken cancellationToken)
        => _sessionContextEngine.ListRunHistoryAsync(workspaceRoot, cancellationToken);
}
