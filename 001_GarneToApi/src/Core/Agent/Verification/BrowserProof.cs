/*
 * Runs a plan of browser steps against a started app instance and turns the harness script's JSON
 * report into proof steps. RunAsync makes sure the browser runtime is ready, writes the plan and
 * the instance's address into a per-proof temp folder, and runs the script with node through the
 * build command runner. It then builds one step per reported fact and one summary proof over them,
 * keeping screenshots as task artifacts. Every early exit, and every IO or data error, becomes a
 * couldNotRun proof with no steps. The temp folder is deleted on every path.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Artifacts;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;
namespace GarneTo.Api.Core.Agent.Verification;
/// <summary>
/// Scenario is left out of JSON serialization, so only the proof and its steps are written.
/// </summary>
public sealed record BrowserScenarioProof(ProofStep Proof, IReadOnlyList<ProofStep> Steps) { [System.Text.Json.Serialization.JsonIgnore] public AppScenarioPlan? Scenario { get; init; } }
public sealed class BrowserScenarioRunner
{
    /// <summary>
    /// Web defaults write camelCase names, so the script reads plan.TimeoutMs as timeoutMs and
    /// plan.Steps as steps.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private IHarnessBrowserRuntime _runtime;
    private IBuildCommandRunner _commands;
    private IArtifactStore _artifacts;
    private IActionGate? _actions;
    public BrowserScenarioRunner(IHarnessBrowserRuntime runtime, IBuildCommandRunner commands, IArtifactStore artifacts, IActionGate? actions = null) { (_runtime, _commands, _artifacts, _actions) = (runtime, commands, artifacts, actions); }
    /// <summary>
    /// Returns null when a browser runtime is available, otherwise the reason it is not. RunAsync
    /// makes the same check again, so calling this first is not required.
    /// </summary>
    public async Task<string?> PrepareAsync(AgentRequest request, Func<AgentStreamEvent, Task> stream, CancellationToken token)
    {
        var runtime = await _runtime.EnsureAsync(request, stream, token).ConfigureAwait(false);
        return runtime.Runtime is null ? runtime.Reason ?? "browserRuntimeUnavailable" : null;
    }
    /// <summary>
    /// Drives the started instance through the plan in a headless browser: the harness script
    /// gets the plan and the instance's address, and its JSON report must match the plan step by
    /// step (BrowserScenarioProtocol) or the run counts as couldNotRun. Screenshots the script
    /// leaves in the proof's folder are stored as artifacts of the task.
    /// </summary>
    public async Task<BrowserScenarioProof> RunAsync(OwnedAppInstance instance, BrowserScenarioPlan plan, AgentRequest request,
        Func<AgentStreamEvent, Task> stream, CancellationToken token)
    {
        // The "N" format gives 32 hex digits without hyphens, which serve as both the summary
        // proof's id and the work folder's name.
        var proofId = Guid.NewGuid().ToString("N");
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Builds the couldNotRun result used by every early exit: no steps, and any observed
        // output redacted and cut to 4000 characters.
        BrowserScenarioProof Fail(string reason, string observed = "") => new(new ProofStep
        {
            Id = proofId, Kind = "browserScenario", Claim = plan.Claim, Verdict = "couldNotRun", Reason = reason,
            Observed = GarneTo.Contracts.Security.SecretRedactor.Redact(observed, 4000)
        }, Array.Empty<ProofStep>());
        var available = await _runtime.EnsureAsync(request, stream, token).ConfigureAwait(false);
        if (available.Runtime is not { } runtime) return Fail(available.Reason ?? "browserRuntimeUnavailable");
        // The script is looked up next to the application's binaries, and the work folder is only
        // created once both the runtime and the script are known to exist.
        var script = Path.Combine(AppContext.BaseDirectory, "Runtime", "Harness", "browser-scenario.cjs");
        if (!File.Exists(script)) return Fail("browserScenarioScriptUnavailable");
        var folder = WorkFolder(proofId);
        Directory.CreateDirectory(folder);
        try
        {
            var input = Path.Combine(folder, "scenario.json");
            await File.WriteAllTextAsync(input, JsonSerializer.Serialize(new
            {
                baseUrl = instance.Workspace.BaseUrl, module = runtime.PlaywrightModule, executablePath = runtime.ExecutablePath,
                folder, plan.TimeoutMs, plan.Steps
            }, Json), token).ConfigureAwait(false);
            // Each argument is serialized as a JSON string, so it reaches node wrapped in double
            // quotes and a path with spaces stays one argument.
            var command = string.Join(' ', new[] { script, input }.Select(value => JsonSerializer.Serialize(value)));
            // The script keeps to the plan's own timeout; the extra seconds cover starting node
            // and the browser.
            var outcome = await _commands.RunAsync(new("Browser scenario", "node", command, "", false, false,
                ScaffoldCheckComponent.Project, TimeSpan.FromMilliseconds(plan.TimeoutMs) + TimeSpan.FromSeconds(30)), folder, token).ConfigureAwait(false);
            // A command the runner chose not to execute fails with the runner's own skip reason
            // when it gives one.
            if (!outcome.Executed) return Fail(outcome.SkipReason ?? "browserScenarioUnavailable");
            if (outcome.TimedOut) return Fail("browserScenarioTimedOut", outcome.Stderr);
            // The exit code is passed to the parser along with the trimmed output. A null result
            // means the report did not fit the plan, and both output streams are kept as the
            // observed text.
            var facts = BrowserScenarioProtocol.Parse(outcome.Stdout.Trim(), plan, outcome.ExitCode);
            if (facts is null) return Fail("invalidBrowserScenarioReport", outcome.Stdout + "\n" + outcome.Stderr);
            var steps = new List<ProofStep>();
            foreach (var fact in facts.Steps)
            {
                // This relies on the parser having matched each reported id to a planned step,
                // which supplies the step's claim.
                var planned = plan.Steps.First(step => step.Id == fact.Id);
                // A string is kept as is, null becomes empty, and any other JSON value keeps its
                // raw text, so {"count":3} stays {"count":3}.
                var observed = fact.Observed.ValueKind switch { JsonValueKind.String => fact.Observed.GetString()!, JsonValueKind.Null => "", _ => fact.Observed.GetRawText() };
                // A screenshot step reports the file it wrote; only the stored artifact's id is kept.
                if (fact.Action == "screenshot" && fact.Verdict == "holds" && !string.IsNullOrWhiteSpace(request.OwnerTaskId))
                    observed = await SaveImageAsync(folder, Path.Combine(folder, observed), request.OwnerTaskId!, fact.Id + ".png", token).ConfigureAwait(false);
                steps.Add(new ProofStep
                {
                    Id = fact.Id, Kind = fact.Action, Claim = planned.Claim, Verdict = fact.Verdict,
                    Observed = GarneTo.Contracts.Security.SecretRedactor.Redact(observed, 4000),
                    Interaction = new ProofInteraction(fact.Action, instance.ProcessId, fact.DurationMs)
                });
            }
            // The overall verdict comes from the report. A reason is only set for couldNotRun, and
            // the summary of step ids, verdicts and observations is capped at 12,000 characters,
            // while each step is capped at 4,000.
            return new BrowserScenarioProof(new ProofStep
            {
                Id = proofId, Kind = "browserScenario", Claim = plan.Claim, Verdict = facts.Verdict,
                Reason = facts.Verdict == "couldNotRun" ? facts.Reason ?? "browserScenarioCouldNotRun" : null,
                Ran = new ProofExecution("node browser-scenario.cjs", outcome.ExitCode, clock.Elapsed.TotalMilliseconds),
                Interaction = new ProofInteraction("browser", instance.ProcessId, clock.Elapsed.TotalMilliseconds),
                Observed = GarneTo.Contracts.Security.SecretRedactor.Redact(JsonSerializer.Serialize(new
                {
                    steps = steps.Select(item => new { item.Id, item.Verdict, item.Observed }),
                    outputTruncated = instance.OutputTruncated,
                }), 12_000),
            }, steps);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Only these three exception types become a couldNotRun proof; any other exception
            // leaves the method.
            return Fail("browserScenarioUnavailable", error.Message);
        }
        finally
        {
            // Removes the input file and any screenshots after success, failure or an exception.
            // Delete errors are swallowed so they never replace the result.
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Gives one folder per proof id under the system temp path, reachable by other code in the
    /// assembly through the same id.
    /// </summary>
    internal static string WorkFolder(string proofId) => Path.Combine(Path.GetTempPath(), "garneto-browser", proofId);
    /// <summary>
    /// Stores a screenshot file from the work folder as a task artifact and returns the artifact's
    /// id. Its InvalidDataException is caught in RunAsync, so one bad screenshot turns the whole
    /// run into couldNotRun.
    /// </summary>
    private async Task<string> SaveImageAsync(string dataRoot, string candidate, string task, string name, CancellationToken token)
    {
        // The candidate is made relative to the work folder before SafeTarget resolves it. A
        // refusal, a missing file or a size over 4 MiB (4,194,304 bytes) throws.
        if (!PromotionSnapshot.SafeTarget(dataRoot, Path.GetRelativePath(dataRoot, candidate), out var valid) ||
            !File.Exists(valid) || new FileInfo(valid).Length > 4 * 1024 * 1024) throw new InvalidDataException("Invalid browser screenshot.");
        await using var bytes = File.OpenRead(valid);
        var header = new byte[8]; var readCount = await bytes.ReadAsync(header, token);
        // The first eight bytes must equal the PNG file signature, and a file shorter than eight
        // bytes fails the count check.
        if (readCount != 8 || !header.SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) throw new InvalidDataException("Invalid PNG screenshot.");
        // The stream is rewound so the stored artifact starts with the header bytes already read.
        bytes.Position = 0;
        var result = await _artifacts.SaveAsync(task, "screenshot", name, bytes, "image/png", token);
        return result.ArtifactId;
    }
}
