/*
 * Runs an endpoint-behaviour or app-smoke proof by starting a server from the plan inside a
 * scratch copy of the workspace, then testing it over loopback HTTP. RunAsync first checks the
 * input kind, the plan, the workspace, the runtime and the server arguments, then reserves a port
 * and asks the action gate for approval. Only after approval does it launch the server through a
 * supervised probe host and wait for the ready signal. It then runs the smoke checks itself or
 * hands off to BehaviourProbeRunner, and stops the tracked process in a finally block. Early
 * failures return a bare Fail step, while later outcomes are wrapped with server diagnostics.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Tools.Shell;
using GarneTo.Contracts.Security;

namespace GarneTo.Api.Core.Agent.Verification;

public sealed class EndpointProofRunner
{
    private readonly BehaviourProbeRunner probeRunner;

    private readonly IBehaviourProbeRuntimeCatalog runtimeCatalog;

    /// <summary>
    /// Approval gate consulted before any server process is started.
    /// </summary>
    private readonly global::GarneTo.Api.Core.Agent.Approval.IActionGate actionGate;

    public EndpointProofRunner(BehaviourProbeRunner probes, IBehaviourProbeRuntimeCatalog runtimes, global::GarneTo.Api.Core.Agent.Approval.IActionGate gate)
    {
        probeRunner = probes;
        runtimeCatalog = runtimes;
        actionGate = gate;
    }

    public async Task<ProofStep> RunAsync(
        BehaviourProbePlan plan,
        BehaviourProbeInput input,
        AgentRequest request,
        BehaviourProbeBudget budget,
        Func<AgentStreamEvent, Task>? stream,
        CancellationToken token,
        int maximum,
        TimeSpan timeout)
    {
        // Any other kind is rejected with the same reason as a plan that has no server.
        if (input.Kind != "endpointBehaviour"
            && input.Kind != "appSmoke")
        {
            return Fail(input, plan, "endpointServerPlanRequired");
        }
        // A non-blank decline from the model stops the run before any copying, and its text
        // becomes the failure detail.
        if (!string.IsNullOrWhiteSpace(plan.CannotProbeBecause))
        {
            return Fail(input, plan, "modelDeclined", plan.CannotProbeBecause);
        }
        var server = plan.Server;
        if (server is null)
        {
            return Fail(input, plan, "endpointServerPlanRequired");
        }
        // The owner task id is required because the approval request and every supervisor call are
        // keyed on it.
        var source = request.Context?.WorkspaceRoot;
        if (string.IsNullOrWhiteSpace(source) || !Directory.Exists(source)
            || string.IsNullOrWhiteSpace(request.OwnerTaskId))
        {
            return Fail(input, plan, "workspaceUnavailable");
        }

        // Disposal runs in reverse order of declaration, so the supervisor and its process are
        // released before this copy.
        using var scratch = WorkspaceScratchCopy.Create(
            source,
            token,
            input.Kind == "appSmoke",
            withPackageData: true);
        // The runtime is matched by the plan's runtime id among those discovered in the copy, and
        // the first match wins.
        var runtime = runtimeCatalog.Discover(scratch.Root, scratch.SourceFiles)
            .FirstOrDefault(item => item.Id == server.Runtime);
        // A missing runtime also lands here, because a null executable matches none of the three
        // names.
        if (runtime?.Executable is not ("node" or "python" or "dotnet"))
        {
            return Fail(input, plan, "serverRuntimeNotDeclared");
        }
        // The plan needs 1 to 32 arguments, each non-null, at most 4096 characters and free of
        // NUL. The ready signal must be 1 to 256 characters, and the working directory must be
        // relative.
        if (server.Arguments?.Count is not (> 0 and <= 32)
            || server.Arguments.Any(arg => arg == null || arg.Length > 4096 || arg.Contains('\0'))
            || server.ReadySignal is not { Length: > 0 and <= 256 }
            || Path.IsPathRooted(server.WorkingDirectory))
        {
            return Fail(input, plan, "invalidServerPlan");
        }
        // GetFullPath collapses "..", so "../other" resolves outside the root and fails the prefix
        // test below. The appended separator keeps a sibling such as "copy2" from passing as
        // "copy".
        var workingDirectory = Path.GetFullPath(Path.Combine(scratch.Root, server.WorkingDirectory));
        if (workingDirectory != scratch.Root
            && !workingDirectory.StartsWith(
                scratch.Root + Path.DirectorySeparatorChar,
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal)
            || !Directory.Exists(workingDirectory))
        {
            return Fail(input, plan, "serverDirectoryOutsideCopy");
        }
        // Walks from the working directory up to and including the copy root, rejecting any
        // directory along the way that is itself a link.
        for (var cursor = new DirectoryInfo(workingDirectory);
            cursor != null;
            cursor = cursor.Parent)
        {
            if (cursor.LinkTarget != null)
            {
                return Fail(input, plan, "linkedServerDirectory");
            }
            if (cursor.FullName == scratch.Root) break;
        }

        // Binding port 0 lets the OS choose a free loopback port. The listener is stopped again
        // before launch so the server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        var url = $"http://127.0.0.1:{port}";
        var arguments = server.Arguments
            .Select(argument => argument
                .Replace("{port}", port.ToString(), StringComparison.Ordinal)
                .Replace("{baseUrl}", url, StringComparison.Ordinal))
            .ToArray();
        probe.Stop();
        // Each argument gets forward slashes and is JSON-quoted, so C:\app\main.js becomes
        // "C:/app/main.js" with escapes applied.
        var quotedArguments = string.Join(
            " ",
            arguments.Select(argument => JsonSerializer.Serialize(argument.Replace('\\', '/'))));
        var command = runtime.Executable + " " + quotedArguments;
        // Null for endpointBehaviour, so the preview and the hash carry no checks.
        var smokeRoutes = input.Kind == "appSmoke" ? plan.SmokeRoutes : null;

        // The hash covers the server plan, the URL and the checks, but not the supervisedHandoff
        // flag shown in the preview.
        var approval = await actionGate.RequestAsync(new global::GarneTo.Api.Core.Agent.Approval.ActionRequest
        {
            ActionId = Guid.NewGuid().ToString("N"),
            TaskId = request.OwnerTaskId,
            ConversationId = request.SessionId,
            Tool = "start_background_command",
            Parts = new[]
            {
                new ActionPart(
                    ActionCategory.RunCommand,
                    ActionScope.OutsideWorkspace),
            },
            Targets = new[] { Path.GetFullPath(source) },
            Sensitive = true,
            Risk = ActionRisk.High,
            Description = plan.Claim,
            Rationale = plan.Claim,
            Preview = new ActionPreview(
                JsonSerializer.Serialize(new
                {
                    server,
                    url,
                    checks = smokeRoutes,
                    supervisedHandoff = true,
                }),
                command,
                null),
            PayloadHash = Convert.ToHexString(SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(new
                {
                    server,
                    url,
                    checks = smokeRoutes,
                }))),
        }, request, stream, token).ConfigureAwait(false);
        // A denial returns before any process exists.
        if (!approval.Approved)
        {
            return Fail(input, plan, "serverApprovalDenied");
        }

        // Fires on caller cancellation or after the timeout, and the catch below uses the caller
        // token to tell the two apart.
        using var commandTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        commandTimeout.CancelAfter(timeout);
        await using var supervisor = new BackgroundProcessManager();
        BackgroundProcess? owned = null;
        var clock = Stopwatch.StartNew();
        var ready = false;
        var stopped = false;
        ProofStep step = Fail(input, plan, "serverStartFailed");
        try
        {
            // The runtime and its quoted argument string travel base64-encoded as JSON to the
            // probe host assembly. The server therefore runs under that host and not as a direct
            // child.
            var handoffArguments = new[] { runtime.Executable, quotedArguments };
            var handoffEncoded = Convert.ToBase64String(
                JsonSerializer.SerializeToUtf8Bytes(handoffArguments));
            var probeHost = JsonSerializer.Serialize(
                typeof(ProbeProcessHost).Assembly.Location.Replace('\\', '/'));
            var supervisedCommand =
                $"dotnet {probeHost} --internal-probe-host {handoffEncoded}";
            // Escaping makes regex metacharacters in the ready signal match literally.
            var start = supervisor.Start(
                request.OwnerTaskId!,
                supervisedCommand,
                workingDirectory,
                readyPattern: Regex.Escape(server.ReadySignal));
            if (!start.Succeeded || start.Process is null)
            {
                step = Fail(input, plan, "serverStartFailed", start.Error ?? "");
            }
            else
            {
                // Setting owned is what makes the finally block stop the process.
                owned = supervisor.Find(request.OwnerTaskId!, start.Process.Handle);
                var wait = await supervisor.WaitForAsync(
                    owned!,
                    Regex.Escape(server.ReadySignal),
                    timeout,
                    commandTimeout.Token).ConfigureAwait(false);
                // A server that printed the signal but has already exited does not count as ready.
                ready = wait.Outcome == BackgroundWaitOutcome.Matched && owned.IsRunning;
                if (!ready)
                {
                    step = Fail(input, plan, "serverNotReady", wait.Output);
                }
                else if (input.Kind == "appSmoke")
                {
                    // For smoke runs the budget claim happens here. When it fails, no request
                    // reaches the server.
                    step = budget.TryClaim(maximum)
                        ? await AppSmokeProof.CheckAsync(
                            plan.Claim, url, plan.SmokeRoutes, commandTimeout.Token).ConfigureAwait(false)
                        : Fail(input, plan, "probeBudgetExhausted");
                }
                else
                {
                    step = await probeRunner.RunAsync(
                        plan, input, request, budget, stream, commandTimeout.Token,
                        maximum, timeout, isolated: scratch, endpointUrl: url).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Reached only when the linked timeout fired; cancellation by the caller propagates
            // instead.
            step = Fail(input, plan, "endpointTimedOut");
        }
        finally
        {
            if (owned is not null)
            {
                supervisor.Stop(request.OwnerTaskId!, owned.Handle);
                // Records whether the process actually ended after Stop.
                stopped = !owned.IsRunning;
            }
        }
        // Nests the step's own Observed as the diagnostic, beside the command, URL, ready and
        // stopped flags and elapsed milliseconds, and redacts the JSON with 18_000 passed as the
        // limit.
        return step with
        {
            Observed = SecretRedactor.Redact(JsonSerializer.Serialize(new
            {
                server = new
                {
                    command,
                    url,
                    serverReady = ready,
                    serverStopped = stopped,
                    serverDurationMs = clock.Elapsed.TotalMilliseconds,
                },
                diagnostic = step.Observed,
            }), 18_000),
        };
    }

    /// <summary>
    /// Builds a couldNotRun step with a fresh id, and redacts the detail before storing it.
    /// </summary>
    private static ProofStep Fail(BehaviourProbeInput input, BehaviourProbePlan plan, string reason, string detail = "") => new()
    {
        Id = Guid.NewGuid().ToString("N"), Kind = input.Kind, Claim = plan.Claim,
        Verdict = "couldNotRun", Reason = reason, Observed = SecretRedactor.Redact(detail, 6_000),
    };
}
