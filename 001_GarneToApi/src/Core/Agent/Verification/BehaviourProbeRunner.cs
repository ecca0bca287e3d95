/*
 * Runs authored behaviour probes and turns each run into a proof step. RunAsync checks the plan,
 * the budget and the workspace, then writes the probe files into a per-run harness folder inside a
 * scratch copy or a supplied isolated workspace. It resolves the declared runtime from the
 * catalog, optionally asks the action gate, runs the command and reads the verdict from a result
 * file. BehaviourProbeBudget counts attempts across every call that shares one instance, and it
 * also offers an async-local ambient slot. The catalog infers the available runtimes from marker
 * files and gives probe authors an example text for each.
 */
using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Tools.Harness;
using GarneTo.Contracts.Security;

namespace GarneTo.Api.Core.Agent.Verification;

public sealed record ProbeSourceReference(string Id, string File);

public sealed record ProbeRuntime(
    string Id, string Executable, IReadOnlyList<string> PrefixArguments, string Example,
    IReadOnlyList<string>? AvailableLoaders = null);

public sealed class BehaviourProbeBudget
{
    /// <summary>
    /// The ambient budget flows with the async context. Begin sets it, and disposing the returned
    /// scope puts back the previous value, so nested scopes unwind in order.
    /// </summary>
    private static readonly AsyncLocal<BehaviourProbeBudget?> Ambient = new();
    /// <summary>
    /// The counters only grow, and each TryClaim or TryAuthor call uses up a slot even when it
    /// returns false.
    /// </summary>
    private int _attempts;
    private int _authors;

    internal static BehaviourProbeBudget? Current => Ambient.Value;

    internal static IDisposable Begin(BehaviourProbeBudget budget)
    {
        var previous = Ambient.Value;
        Ambient.Value = budget;
        return new BudgetScope(() => Ambient.Value = previous);
    }

    /// <summary>
    /// It increments first and then compares. With maximum 2, the first two calls see 1 and 2 and
    /// succeed, the third sees 3 and fails, and every later call also fails. Interlocked keeps
    /// concurrent probes from reading the same count.
    /// </summary>
    public bool TryClaim(int maximum) => Interlocked.Increment(ref _attempts) <= maximum;

    /// <summary>
    /// Uses a counter separate from attempts, with the same increment-then-compare rule.
    /// </summary>
    public bool TryAuthor(int maximum) => Interlocked.Increment(ref _authors) <= maximum;

    private sealed class BudgetScope(Action restore) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Exchange makes restore run at most once, even when Dispose is called repeatedly or
            // concurrently.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) restore();
        }
    }
}

public sealed class BehaviourProbeRunner
{
    private readonly IBuildCommandRunner _runner;
    private readonly IBehaviourProbeRuntimeCatalog _runtimes;
    /// <summary>
    /// When this is null, probes run without any approval request.
    /// </summary>
    private readonly IActionGate? _actionGate;
    /// <summary>
    /// When set, this executor runs the probe command in place of _runner.
    /// </summary>
    private readonly IEnforcedProbeExecutor? _isolation;

    public BehaviourProbeRunner(
        IBuildCommandRunner runner, IBehaviourProbeRuntimeCatalog runtimes,
        IActionGate? actionGate = null, IEnforcedProbeExecutor? isolation = null)
    {
        _runner = runner; _runtimes = runtimes; _actionGate = actionGate; _isolation = isolation;
    }

    /// <summary>
    /// Runs an authored probe against a copy of the workspace (or the given isolated workspace):
    /// its files go to a harness folder, its entry file runs under the declared runtime from the
    /// copy's root, and the verdict is read from the result file the probe writes to
    /// GARNETO_PROBE_RESULT. The result must carry this run's GARNETO_PROBE_ID and agree with the
    /// exit code (0 holds, 1 refuted); anything else is couldNotRun, never refuted.
    /// </summary>
    public async Task<ProofStep> RunAsync(
        BehaviourProbePlan plan, BehaviourProbeInput input, AgentRequest request, BehaviourProbeBudget budget,
        Func<AgentStreamEvent, Task>? stream, CancellationToken token, int maximum, TimeSpan timeout,
        IProbeExecutionWorkspace? isolated = null, string? variant = null, string? endpointUrl = null)
    {
        // One id names the harness folder and the proof step. The probe must echo it back as
        // proofId, which binds the result file to this run.
        var id = Guid.NewGuid().ToString("N");
        // A local factory so every exit shares the id, kind and claim. Observed text is redacted
        // with a 12,000 limit, and Executions holds the single run or is empty.
        ProofStep Step(string verdict, string? reason, string observed, ProofExecution? ran = null, JsonElement? measured = null) => new()
        {
            Id = id, Kind = input.Kind, Claim = plan.Claim ?? input.Objective, Verdict = verdict, Reason = reason,
            Observed = SecretRedactor.Redact(observed, 12_000), Ran = ran,
            Executions = ran is null ? Array.Empty<ProofExecution>() : [ran], MeasuredValue = measured,
        };
        // A declined plan returns before any budget is used. The workspace and plan checks come
        // after the claim, so an invalid plan still costs an attempt.
        if (!string.IsNullOrWhiteSpace(plan.CannotProbeBecause)) return Step("couldNotRun", "modelDeclined", plan.CannotProbeBecause);
        if (!budget.TryClaim(maximum)) return Step("couldNotRun", "probeBudgetExhausted", "");
        var source = request.Context?.WorkspaceRoot;
        if (isolated is null && (string.IsNullOrWhiteSpace(source) || !Directory.Exists(source)))
            return Step("couldNotRun", "workspaceUnavailable", "");
        // The plan must have 1 to 8 files, and one of them must match the entry file exactly by
        // path.
        if (plan.Files.Count is < 1 or > 8 || plan.EntryFile is null || !plan.Files.Any(file => file.Path == plan.EntryFile))
            return Step("couldNotRun", "invalidProbePlan", "");

        // A scratch copy is made only when no isolated workspace is given, and it is disposed when
        // the method ends. An isolated workspace is left to its owner.
        using var owned = isolated is null ? WorkspaceScratchCopy.Create(source!, token) : null;
        var workspace = isolated ?? owned!;
        // Runtimes are discovered against this workspace, and the plan's id must match one of
        // them. For example, "node" appears only when a package.json is among the source files.
        var runtime = _runtimes.Discover(workspace.Root, workspace.SourceFiles).FirstOrDefault(item => item.Id == plan.Runtime);
        if (runtime is null) return Step("couldNotRun", "runtimeNotDeclared", "");
        // A per-run folder under .garneto/harness keeps concurrent probes from overwriting each
        // other's files.
        var harness = Path.Combine(Path.GetFullPath(workspace.Root), ".garneto", "harness", id);
        foreach (var file in plan.Files)
        {
            var full = Path.GetFullPath(Path.Combine(harness, file.Path));
            // Rejects rooted paths and any path that resolves outside the harness; "../x.js", for
            // example, lands in the parent folder. The trailing separator stops a sibling folder
            // whose name starts with the id from passing. Files written before the rejection
            // remain on disk.
            if (Path.IsPathRooted(file.Path) || !full.StartsWith(harness + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                return Step("couldNotRun", "invalidProbePlan", file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            await File.WriteAllTextAsync(full, file.Content, token).ConfigureAwait(false);
        }

        var result = Path.Combine(harness, "result.json");
        // The entry path is made relative to the workspace root because the command runs from
        // there, and it uses forward slashes.
        var entry = Path.GetRelativePath(workspace.Root, Path.Combine(harness, plan.EntryFile)).Replace('\\', '/');
        // Arguments containing a space are wrapped in quotes, and no other escaping is applied.
        var arguments = string.Join(" ", runtime.PrefixArguments.Append(entry).Select(argument => argument.Contains(' ') ? "\"" + argument + "\"" : argument));
        var command = runtime.Executable + " " + arguments;
        // The probe learns where to write and which id to echo through its environment. The
        // variant and URL are added only when supplied.
        var environment = new Dictionary<string, string> { ["GARNETO_PROBE_RESULT"] = result, ["GARNETO_PROBE_ID"] = id };
        if (variant is not null) environment["GARNETO_PROBE_VARIANT"] = variant;
        if (endpointUrl is not null) environment["GARNETO_PROBE_URL"] = endpointUrl;

        if (_actionGate is not null)
        {
            // The approval preview shows the full command, and the payload hash over the
            // serialized files ties approval to this exact content. TaskId falls back from the
            // owner task to the session and then to the probe id.
            var approval = await _actionGate.RequestAsync(new ActionRequest
            {
                ActionId = Guid.NewGuid().ToString("N"), TaskId = request.OwnerTaskId ?? request.SessionId ?? id,
                ConversationId = request.SessionId, Tool = "run_probe",
                Parts = [new ActionPart(ActionCategory.RunCommand, ActionScope.OutsideWorkspace)],
                Targets = [workspace.Root], Sensitive = true, Risk = ActionRisk.Medium,
                Description = plan.Claim, Rationale = plan.Claim, Preview = new ActionPreview(null, command, null),
                PayloadHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(plan.Files))),
            }, request, stream, token).ConfigureAwait(false);
            if (!approval.Approved) return Step("couldNotRun", "probeApprovalDenied", "");
        }

        // Runs as a proof-phase check with the caller's timeout, marked as not installing
        // dependencies and not blocking dependents.
        var check = new BuildCheck("Behaviour probe", runtime.Executable, arguments, string.Empty, InstallsDependencies: false,
            BlocksDependents: false, ScaffoldCheckComponent.Project, timeout, Environment: environment, Phase: Usage.RunPhase.Proof);
        // Timing covers only the run itself, not the approval wait.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var outcome = _isolation is not null
            ? await _isolation.RunAsync(check, workspace.Root, token).ConfigureAwait(false)
            : await _runner.RunAsync(check, workspace.Root, token).ConfigureAwait(false);
        // A run that never executed reports its skip reason and records no execution.
        if (!outcome.Executed) return Step("couldNotRun", "probeNotExecuted", outcome.SkipReason ?? "");
        var ran = new ProofExecution(command, outcome.ExitCode, clock.Elapsed.TotalMilliseconds);
        // Stderr is reported when it has content; otherwise stdout is used.
        var output = string.IsNullOrWhiteSpace(outcome.Stderr) ? outcome.Stdout : outcome.Stderr;
        // The timeout is checked before the result file, so a result left by a killed probe is
        // never read.
        if (outcome.TimedOut) return Step("couldNotRun", "probeTimedOut", output, ran);
        if (!File.Exists(result)) return Step("couldNotRun", "probeResultMissing", output, ran);

        JsonElement answer;
        try
        {
            using var document = JsonDocument.Parse(await File.ReadAllTextAsync(result, token).ConfigureAwait(false));
            // Cloned so the element stays valid after the document is disposed.
            answer = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return Step("couldNotRun", "probeResultUnreadable", output, ran);
        }
        // Observed is taken before the binding check so later outcomes can report it. Failures
        // before the status check report process output instead.
        JsonElement? observed = answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("observed", out var value) ? value : null;
        var observedText = observed?.GetRawText() ?? "";
        // A result that is not an object, or whose proofId differs (such as a stale file from
        // another run), is treated as unbound.
        if (answer.ValueKind != JsonValueKind.Object || !answer.TryGetProperty("proofId", out var proofId) || proofId.ValueKind != JsonValueKind.String || proofId.GetString() != id)
            return Step("couldNotRun", "probeResultUnbound", output, ran);
        var status = answer.TryGetProperty("status", out var statusValue) && statusValue.ValueKind == JsonValueKind.String ? statusValue.GetString() : null;
        // Any status other than "completed", including a missing one, means the probe reported
        // that it could not run.
        if (status != "completed") return Step("couldNotRun", "probeCouldNotRun", observedText, ran);
        if (!answer.TryGetProperty("holds", out var holdsValue) || holdsValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return Step("couldNotRun", "probeResultUnreadable", output, ran);
        var holds = holdsValue.GetBoolean();
        // The exit code must agree with the verdict: holds needs 0 and refuted needs 1. For
        // example, holds true with exit 1 gives probeResultInconsistent instead of a verdict.
        if (outcome.ExitCode != (holds ? 0 : 1)) return Step("couldNotRun", "probeResultInconsistent", observedText, ran);
        // This is the only path that yields holds or refuted, and it keeps observed as the
        // measured value.
        return Step(holds ? "holds" : "refuted", null, observedText, ran, observed);
    }
}

public sealed class BehaviourProbeRuntimeCatalog : IBehaviourProbeRuntimeCatalog
{
    public IReadOnlyList<ProbeRuntime> Discover(string workspaceRoot, IReadOnlyList<string> sourceFiles)
    {
        // Bare file names compared case-insensitively, used for the marker checks below.
        var fileNames = sourceFiles
            .Select(System.IO.Path.GetFileName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var runtimes = new List<ProbeRuntime>();
        // Collects the folders that contain a package.json, plus the root as "", so the root
        // node_modules is always checked.
        var packageDirectories = sourceFiles
            .Where(file => System.IO.Path.GetFileName(file)
                .Equals("package.json", StringComparison.OrdinalIgnoreCase))
            .Select(file => System.IO.Path.GetDirectoryName(file) ?? "").Append("").Distinct()
            .ToArray();
        // A loader is listed when its node_modules folder exists under any of those directories,
        // in the order of this array.
        var nodeLoaders = new[] { "esbuild", "typescript", "tsx", "ts-node" }.Where(loader =>
            packageDirectories.Any(directory => Directory.Exists(
                System.IO.Path.Combine(workspaceRoot, directory, "node_modules", loader)))).ToArray();
        // The example text is handed to probe authors, and the probe must write its result JSON to
        // the file named in GARNETO_PROBE_RESULT.
        if (fileNames.Contains("package.json"))
            runtimes.Add(new("node", "node", [],
                                                @"Entry: probe.cjs. Import REAL workspace code using process.cwd(), never copy its implementation.
const fs = require('node:fs'), path = require('node:path');
const subject = require(path.join(process.cwd(), 'src/actual.cjs'));
const observed = subject.actualFunction(2);
const holds = observed === 4;
fs.writeFileSync(process.env.GARNETO_PROBE_RESULT, JSON.stringify({proofId:process.env.GARNETO_PROBE_ID,status:'completed',holds,observed}));
process.exitCode = holds ? 0 : 1;
For TS, use the project's EXISTING loader or esbuild to load the actual source. A minimal browser API
fixture such as localStorage is allowed; replacing business logic with a mock is not. Do not install packages.
TypeScript worked example when availableLoaders includes esbuild (select the real entry path from evidence):
const filename=path.join(process.cwd(),'src/actual.ts');
const esbuild=require(require.resolve('esbuild',{paths:[process.cwd(),path.dirname(filename)]}));
const code=esbuild.buildSync({entryPoints:[filename],bundle:true,platform:'node',format:'cjs',write:false}).outputFiles[0].text;
const Module=require('node:module'); const loaded=new Module(filename,module);
loaded.filename=filename; loaded.paths=Module._nodeModulePaths(path.dirname(filename)); loaded._compile(code,filename);
const real=loaded.exports; const observed=real.actualFunction(2); // call the actual bundled source
Use this instead of inventing a missing tsx prerequisite when esbuild is installed.", nodeLoaders));
        // Python is offered when any of the three marker files is present.
        if (fileNames.Contains("pyproject.toml") || fileNames.Contains("requirements.txt") || fileNames.Contains("setup.py"))
            runtimes.Add(new("python", "python", [], @"Entry: probe.py. Import REAL workspace code, never copy its implementation.
import os, sys, json
sys.path.insert(0, os.getcwd())
from actual_module import actual_function
observed = actual_function(2)
holds = observed == 4
with open(os.environ['GARNETO_PROBE_RESULT'], 'w') as output:
    json.dump(dict(proofId=os.environ['GARNETO_PROBE_ID'], status='completed', holds=holds, observed=observed), output)
sys.exit(0 if holds else 1)"));
        // Dotnet is offered when any .csproj exists. Its prefix "run --project" makes the entry
        // file the project to run.
        if (sourceFiles.Any(file => System.IO.Path.GetExtension(file)
            .Equals(".csproj", StringComparison.OrdinalIgnoreCase)))
            runtimes.Add(new("dotnet", "dotnet", ["run", "--project"], @"Entry: Probe.csproj; include Program.cs as a second authored file. Match the real project's TargetFramework.
Reference its REAL project through a ProjectReference, or link the actual source file via Compile Include;
do not copy its implementation. Avoid adding any new package dependency. SDK restore may require approval.
Program.cs example (replace the real type and call with evidence from this workspace):
var observed = ActualType.ActualFunction(2);
var holds = observed == 4;
System.IO.File.WriteAllText(System.Environment.GetEnvironmentVariable(""GARNETO_PROBE_RESULT"")!,
    System.Text.Json.JsonSerializer.Serialize(new { proofId = System.Environment.GetEnvironmentVariable(""GARNETO_PROBE_ID""), status = ""completed"", holds, observed }));
return holds ? 0 : 1;"));
        // The list is in the order node, python, dotnet and may be empty, in which case RunAsync
        // returns runtimeNotDeclared.
        return runtimes;
    }
}
