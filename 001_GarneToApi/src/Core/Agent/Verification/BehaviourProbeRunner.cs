using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Tools.Harness;

namespace GarneTo.Api.Core.Agent.Verification;

public sealed record ProbeSourceReference(string Id, string File);

public sealed record ProbeRuntime(
    string Id, string Executable, IReadOnlyList<string> PrefixArguments, string Example,
    IReadOnlyList<string>? AvailableLoaders = null);

public sealed class BehaviourProbeBudget
{
    /// <summary>
    /// AsyncLocal makes the active budget flow with the async call chain, so concurrent runs each
    /// see their own budget.
    /// </summary>
    private static readonly AsyncLocal<BehaviourProbeBudget?> Ambient = new();
    private int _attempts;
    private int _authors;

    internal static BehaviourProbeBudget? Current => Ambient.Value;

    /// <summary>
    /// Scopes must be disposed in reverse order of Begin, because each one restores whatever budget
    /// was current when it was opened.
    /// </summary>
    internal static IDisposable Begin(BehaviourProbeBudget budget)
    {
        var previous = Ambient.Value;
        Ambient.Value = budget;
        return new BudgetScope(() => Ambient.Value = previous);
    }

    /// <summary>
    /// The counter rises even when the claim fails, so once the limit is passed every later call
    /// returns false; with maximum 3, calls four onward are refused, and a maximum of zero or less
    /// refuses every call.
    /// </summary>
    public bool TryClaim(int maximum) => Interlocked.Increment(ref _attempts) <= maximum;

    /// <summary>
    /// Authoring has its own counter, independent of attempts, with the same rule that a refused
    /// call still counts.
    /// </summary>
    public bool TryAuthor(int maximum) => Interlocked.Increment(ref _authors) <= maximum;

    private sealed class BudgetScope(Action restore) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Exchange makes disposal idempotent, so a second Dispose cannot restore a stale
            // budget over a newer scope.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) restore();
        }
    }
}

public sealed class BehaviourProbeRunner
{
    private readonly IBuildCommandRunner _runner;
    private readonly IBehaviourProbeRuntimeCatalog _runtimes;
    private readonly IActionGate? _actionGate;
    private readonly IEnforcedProbeExecutor? _isolation;

    public BehaviourProbeRunner(
        IBuildCommandRunner runner, IBehaviourProbeRuntimeCatalog runtimes,
        IActionGate? actionGate = null, IEnforcedProbeExecutor? isolation = null)
    {
        _runner = runner; _runtimes = runtimes; _actionGate = actionGate; _isolation = isolation;
    }
}

public sealed class BehaviourProbeRuntimeCatalog : IBehaviourProbeRuntimeCatalog
{
    public IReadOnlyList<ProbeRuntime> Discover(string workspaceRoot, IReadOnlyList<string> sourceFiles)
    {
        // Matching is by bare file name, ignoring case, so a package.json in any subdirectory
        // enables the Node runtime.
        var fileNames = sourceFiles
            .Select(System.IO.Path.GetFileName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var runtimes = new List<ProbeRuntime>();
        // The empty entry stands for the workspace root, so loaders installed there are found even
        // when no package.json was listed; Distinct removes the duplicate when a root package.json
        // is present.
        var packageDirectories = sourceFiles
            .Where(file => System.IO.Path.GetFileName(file)
                .Equals("package.json", StringComparison.OrdinalIgnoreCase))
            .Select(file => System.IO.Path.GetDirectoryName(file) ?? "").Append("").Distinct()
            .ToArray();
        // A loader is reported when its node_modules folder exists beside any package directory,
        // and the results keep the order of this array, not the order of discovery.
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
        // Detection is by extension, because project files carry their own names, unlike the fixed
        // Node and Python markers.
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
        // The list is empty when no marker file matches, and the runtimes always appear in the
        // order Node, Python, .NET.
        return runtimes;
    }
}
