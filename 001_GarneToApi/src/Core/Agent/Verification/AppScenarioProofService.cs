/*
 * Turns a behaviour probe into an app scenario and runs it, or smoke-checks HTTP routes.
 * ExerciseAsync checks the scenario kind and claims budget, then enriches instance capabilities
 * from the provider environment and workspace package scripts. It asks the author for a plan,
 * checks the plan matches browser or CLI mode, and launches an app instance. It then trims the
 * plan's timeout by startup time and hands it to the matching runner. Each early exit returns a
 * couldNotRun step with no executions. AppSmokeProof GETs routes on one origin and stops at the
 * first failure.
 */
using System.Diagnostics;
using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Contracts.Security;

namespace GarneTo.Api.Core.Agent.Verification;

public sealed class AppScenarioProofService(
    IAppScenarioAuthor author,
    AppInstanceLauncher launcher,
    BrowserScenarioRunner browser,
    CliScenarioRunner cli,
    IAppInstanceProviderEnvironment? providerEnvironment = null
) {
    /// <summary>
    /// The default execution budget is 60 seconds. Any budget at or below zero or above five
    /// minutes is rejected once the plan is authored.
    /// </summary>
    public async Task<BrowserScenarioProof> ExerciseAsync(BehaviourProbeInput input, AgentRequest request,
        BehaviourProbeBudget budget, Func<AgentStreamEvent, Task> stream, CancellationToken token, int maximum,
        TimeSpan? executionTimeout = null) {
        // This template is shared by every failure path; Fail overrides only Reason and Observed.
        var unavailable = new ProofStep {
            Id = Guid.NewGuid().ToString("N"), Kind = input.Kind, Claim = input.Objective,
            Observed = "", Verdict = "couldNotRun"
        };
        string? mode = input.Kind switch {
            "browserScenario" => "browser", "cliScenario" => "cli", _ => null
        };
        if (mode is null) return Fail("unsupportedScenarioKind");
        // Budget is claimed only after the kind check, so unsupported kinds never touch it.
        if (!budget.TryClaim(maximum)) return Fail("probeBudgetExhausted");
        var resolved = providerEnvironment?.Resolve(request);
        // The provider id is recorded only when an environment resolved. Package script entries
        // are kept from the input, or else discovered from an existing workspace root; an empty
        // discovery becomes null.
        input = input with {
            InstanceCapabilities = new AppInstanceCapabilities(
                resolved?.Environment is not null,
                resolved?.Environment is null ? null : request.ProviderSelection?.ProviderId,
                resolved?.Reason ?? (resolved?.Environment is null
                    ? "instanceProviderBindingUnavailable" : null),
                true)
                {
                    RuntimeCandidates = input.InstanceCapabilities?.RuntimeCandidates,
                    PackageScriptEntries = input.InstanceCapabilities?.PackageScriptEntries
                        ?? (request.Context?.WorkspaceRoot is { } root && Directory.Exists(root) &&
                            PackageScriptEntries.Discover(root) is { Count: > 0 } entries ? entries : null),
                    RequiredCliMode = input.InstanceCapabilities?.RequiredCliMode,
                    RequiredCurrentProvider = input.InstanceCapabilities?.RequiredCurrentProvider
                }
        };
        var authored = await author.CreateAsync(input, request, mode, token).ConfigureAwait(false);
        var scenario = authored.Plan;
        if (scenario is null)
            return Fail(authored.Failure ?? "invalidScenarioAuthorResponse");
        if (!string.IsNullOrEmpty(scenario.CannotRunBecause))
            return Fail("scenarioAuthorDeclined", scenario.CannotRunBecause);
        // The plan must carry an app and exactly the one section matching the mode, so a plan with
        // both or neither is refused.
        if (scenario.App is null ||
            mode == "browser" && (scenario.Browser is null || scenario.Cli is not null) ||
            mode == "cli" && (scenario.Cli is null || scenario.Browser is not null))
            return Fail("scenarioModeMismatch");
        if (mode == "browser" && browser is null) return Fail("browserScenarioRunnerUnavailable");
        // PrepareAsync yields a failure reason, or null when the browser is ready.
        if (mode == "browser" &&
            await browser!.PrepareAsync(request, stream, token).ConfigureAwait(false) is { } playwrightFailure)
            return Fail(playwrightFailure);
        AppInstanceEnvironment? instanceEnvironment = null;
        // The provider environment is passed to the launcher only when the plan asks for it;
        // otherwise the instance starts without one.
        if (scenario.App.UsesCurrentProvider) {
            if (resolved?.Environment is null)
                return Fail(resolved?.Reason ?? "instanceProviderBindingUnavailable");
            instanceEnvironment = resolved.Environment;
        }
        var timeoutBudget = executionTimeout ?? TimeSpan.FromSeconds(60);
        if (timeoutBudget <= TimeSpan.Zero || timeoutBudget > TimeSpan.FromMinutes(5))
            return Fail("invalidScenarioTimeBudget");
        var launch = await launcher.StartAsync(scenario.App, request, stream, token, timeoutBudget,
            instanceEnvironment).ConfigureAwait(false);
        if (launch.Instance is null) return Fail(launch.Reason ?? "instanceUnavailable");
        await using var instance = launch.Instance;
        // The planned timeout is clamped against what startup left. For example, planned 90000 ms,
        // budget 60 s and startup 15000 ms give min(90000, 45000) = 45000 ms.
        var remainingMs = RemainingTimeout(
            scenario.Browser?.TimeoutMs ?? scenario.Cli!.TimeoutMs,
            timeoutBudget,
            instance.StartupDurationMs);
        if (remainingMs < 100) return Fail("scenarioExecutionBudgetExhausted");
        // The clamped value replaces the plan's timeout so the runner cannot exceed the remaining
        // budget.
        scenario = mode == "browser"
            ? scenario with { Browser = scenario.Browser! with { TimeoutMs = remainingMs } }
            : scenario with { Cli = scenario.Cli! with { TimeoutMs = remainingMs } };
        var exercised = mode == "browser"
            ? await browser!.RunAsync(instance, scenario.Browser!, request, stream, token).ConfigureAwait(false)
            : await cli.RunAsync(instance, scenario.Cli!, request, stream, token).ConfigureAwait(false);
        // The returned proof carries the adjusted scenario, not the authored one.
        return exercised with { Scenario = scenario };

        BrowserScenarioProof Fail(string reason, string? detail = null) => new(
            unavailable with { Reason = reason, Observed = detail ?? "" },
            Array.Empty<ProofStep>());
    }

    /// <summary>
    /// The result is capped at 120000 ms and floored at zero, so a startup longer than the budget
    /// yields 0.
    /// </summary>
    internal static int RemainingTimeout(int plannedMs, TimeSpan configured, double startupMs) => (int)Math.Max(
        0, Math.Min(Math.Min(plannedMs, 120_000), configured.TotalMilliseconds - startupMs));

    /// <summary>
    /// The scenario is serialized into a single scenario.json file so it can be re-run as a probe
    /// plan.
    /// </summary>
    internal static BehaviourProbePlan PromotionSource(AppScenarioPlan scenario, ProofStep proof) => new(
        proof.Claim, "scenario", "scenario.json",
        [new BehaviourProbeFile("scenario.json", JsonSerializer.Serialize(scenario))]);
}

internal static class AppSmokeProof {
    internal static async Task<ProofStep> CheckAsync(string claim, string address,
        IReadOnlyList<string> routes, CancellationToken token) {
        var executions = new List<ProofExecution>();
        var observations = new List<object?>();
        var origin = new Uri(address);
        // Duplicates are removed before the 1–8 count check.
        var distinct = routes.Distinct(StringComparer.Ordinal).ToArray();
        ProofStep result(string verdict, string? reason = null) => new() {
            Id = Guid.NewGuid().ToString("N"), Kind = "appSmoke", Claim = claim,
            Verdict = verdict, Reason = reason, Ran = executions.LastOrDefault(),
            Executions = [.. executions],
            Observed = SecretRedactor.Redact(JsonSerializer.Serialize(new { observations, truncated = false }), 12_000)
        };
        // Each route must start with '/' and resolve to the same scheme and authority with no user
        // info. So "//other.host/x" passes the slash test but fails on authority.
        if (distinct.Length is < 1 or > 8 || distinct.Any(path =>
                string.IsNullOrWhiteSpace(path) || !path.StartsWith('/') ||
                !Uri.TryCreate(origin, path, out var target) || target.Scheme != origin.Scheme ||
                target.Authority != origin.Authority || target.UserInfo.Length > 0))
            return result("couldNotRun", "invalidSmokeRoutes");
        // Redirects are not followed, so a 3xx counts as a failed route.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false };
        // There is no client timeout; only the token can stop a hanging request.
        using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        foreach (var path in distinct) {
            token.ThrowIfCancellationRequested();
            var clock = Stopwatch.StartNew();
            try {
                using var response = await http.GetAsync(new Uri(origin, path),
                    HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                await using var body = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                // At most one read of 4096 bytes is taken. A route passes only with status 200 and
                // at least one byte read.
                var prefix = new byte[4096];
                var read = await body.ReadAsync(prefix, token).ConfigureAwait(false);
                bool ok = response.StatusCode == System.Net.HttpStatusCode.OK && read > 0;
                executions.Add(new ProofExecution("GET " + path, ok ? 0 : 1, clock.Elapsed.TotalMilliseconds));
                observations.Add(new {
                    path, status = (int)response.StatusCode, hasBody = read > 0,
                    prefix = SecretRedactor.Redact(
                        System.Text.Encoding.UTF8.GetString(prefix, 0, read), 2000)
                });
                // The check stops at the first failing route, and later routes are not requested.
                if (!ok) return result("refuted", "httpSmokeFailed");
            } catch (HttpRequestException error) {
                observations.Add(new { path, error = SecretRedactor.Redact(error.Message, 2000) });
                return result("couldNotRun", "httpSmokeUnavailable");
            }
        }
        return result("holds");
    }
}
