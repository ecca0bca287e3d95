/*
 * Drives IncrementalScaffoldRunner against a per-test temporary directory using in-test fakes: a
 * planner returning fixed stages, a generator writing a fixed app or one feature file, a build
 * runner that always passes or always fails, and a fixer that never proposes edits. The runner
 * writes each stage through FileSystemScaffoldFileGateway and hands verification to
 * ScaffoldBuildRepairLoop, whose verifier calls the fake build runner. Further tests cover the
 * static helpers for backend checkpoint deferral and per-half file scoping, the gateway's
 * case-sensitive root check, partial parsing of a stage reply, and the solution guard.
 */
using GarneTo.Api.Core.Agent.Recovery;
using Xunit;

namespace GarneToApi.Tests.Recovery;

public sealed class IncrementalScaffoldRunnerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own fresh directory,
    /// which Dispose deletes recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("scaffold-run-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Ignores the objective and depth and returns the stages it was built with, in their original
    /// order.
    /// </summary>
    private sealed class Planner(params ScaffoldStage[] stages) : IScaffoldStagePlanner
    {
        public IReadOnlyList<ScaffoldStage> Plan(string objective, string? appDepth = null) => stages;
    }

    /// <summary>
    /// Maps each stage to edits through the supplied delegate; the request's other fields are
    /// ignored.
    /// </summary>
    private sealed class Generator(Func<ScaffoldStage, IReadOnlyList<ScaffoldFileEdit>> write) : IScaffoldStageGenerator
    {
        public Task<IReadOnlyList<ScaffoldFileEdit>> GenerateStageAsync(ScaffoldStageRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(write(request.Stage));
    }

    /// <summary>
    /// Records each check's label and answers every check the same way: exit 0 when pass is true,
    /// otherwise exit 1 with a compiler-style error that points at src/main.jsx.
    /// </summary>
    private sealed class Builds(bool pass) : IBuildCommandRunner
    {
        public List<string> Ran { get; } = [];

        public Task<BuildCommandOutcome> RunAsync(BuildCheck check, string workspaceRoot, CancellationToken cancellationToken = default)
        {
            // The lock keeps Ran consistent if checks are run concurrently.
            lock (Ran) Ran.Add(check.Label);
            return Task.FromResult(pass
                ? BuildCommandOutcome.Ran(0, "ok", string.Empty)
                : BuildCommandOutcome.Ran(1, "src/main.jsx(1,1): error: Unexpected token", string.Empty));
        }
    }

    /// <summary>
    /// Always returns ScaffoldFixResult.None, so the repair loop stops after its first failed
    /// verification without changing any file.
    /// </summary>
    private sealed class NoFix : IScaffoldBuildFixer
    {
        public Task<ScaffoldFixResult> ProposeFixAsync(ScaffoldFixRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(ScaffoldFixResult.None);
    }

    /// <summary>
    /// A minimal Vite app: index.html loads src/main.jsx, which imports ./render, while
    /// src/OldCopy.jsx duplicates render but is imported by nothing, making it the file that
    /// pruning should drop.
    /// </summary>
    private static readonly ScaffoldFileEdit[] App =
    [
        new("package.json", "{ \"name\": \"notes\", \"scripts\": { \"build\": \"vite build\" }, \"devDependencies\": { \"vite\": \"^5.0.0\" } }"),
        new("index.html", "<html><body><div id=\"root\"></div><script type=\"module\" src=\"/src/main.jsx\"></script></body></html>"),
        new("src/main.jsx", "import { render } from './render'\nrender()\n"),
        new("src/render.jsx", "export function render() {}\n"),
        new("src/OldCopy.jsx", "export function render() {}\n"),
    ];

    /// <summary>
    /// Wraps a real file gateway and repair loop around the fake build runner with reuseBuilds off,
    /// so every verification actually calls Builds; feature stages yield only src/Feature.jsx, and
    /// every other stage yields App.
    /// </summary>
    private (IncrementalScaffoldRunner Runner, Builds Builds) Create(bool buildsPass, params ScaffoldStage[] stages)
    {
        var files = new FileSystemScaffoldFileGateway();
        var builds = new Builds(buildsPass);
        var repair = new ScaffoldBuildRepairLoop(new ScaffoldBuildVerifier(builds, reuseBuilds: false), new NoFix(), files);
        var generator = new Generator(stage => stage.IsFeature ? [new ScaffoldFileEdit("src/Feature.jsx", "export const x = 1\n")] : App);
        return (new IncrementalScaffoldRunner(new Planner(stages), generator, files, repair), builds);
    }

    [Fact]
    public async Task A_run_writes_its_stage_prunes_what_nothing_imports_builds_and_reports()
    {
        // A single checkpointed stage: its files must be written, OldCopy pruned, at least one
        // build run, and both a Plan item and a done StepLifecycle item reported.
        var (runner, builds) = Create(true, new ScaffoldStage("Application", "Create the app.", BuildCheckpoint: true));
        var progress = new List<ScaffoldProgress>();

        // The callback locks the list in case progress items are reported from more than one task.
        var report = await runner.RunAsync(_root, "a notes app", item => { lock (progress) progress.Add(item); return Task.CompletedTask; });

        Assert.True(report.Succeeded);
        Assert.Contains("src/main.jsx", report.CreatedFiles);
        Assert.True(File.Exists(Path.Combine(_root, "src", "render.jsx")));
        // The duplicate nothing imports is removed before the whole build.
        Assert.DoesNotContain("src/OldCopy.jsx", report.CreatedFiles);
        Assert.False(File.Exists(Path.Combine(_root, "src", "OldCopy.jsx")));
        Assert.NotEmpty(builds.Ran);
        Assert.Contains(progress, item => item.Kind == ScaffoldProgressKind.Plan);
        Assert.Contains(progress, item => item.Kind == ScaffoldProgressKind.StepLifecycle && item.StepState == "done");
    }

    [Fact]
    public async Task A_feature_waits_while_its_half_does_not_build()
    {
        // Builds always fail here, so the frontend shell never builds; the feature stage in the
        // same half must be declined with no files written, and the run reports failure.
        var (runner, _) = Create(false,
            new ScaffoldStage("App shell", "Create the shell.", BuildCheckpoint: true, Component: ScaffoldStageComponent.Frontend),
            new ScaffoldStage("Notes", "Add the notes.", BuildCheckpoint: true, IsFeature: true, Component: ScaffoldStageComponent.Frontend));

        var report = await runner.RunAsync(_root, "a notes app", _ => Task.CompletedTask);

        Assert.False(report.Succeeded);
        // Stages are reported in plan order, so index 1 is the Notes feature.
        var feature = report.Stages[1];
        Assert.Empty(feature.CreatedFiles);
        Assert.Contains("does not build", feature.DeclinedBecause);
        Assert.False(File.Exists(Path.Combine(_root, "src", "Feature.jsx")));
    }

    [Fact]
    public void The_backend_is_checked_only_after_its_last_stage_and_each_half_scopes_its_own_files()
    {
        ScaffoldStage[] stages =
        [
            new("Shell", "", Component: ScaffoldStageComponent.Frontend),
            new("Domain", "", Component: ScaffoldStageComponent.Backend),
            new("API", "", Component: ScaffoldStageComponent.Backend),
            new("Connect", "", Kind: ScaffoldStageKind.Join, Component: ScaffoldStageComponent.Frontend),
        ];
        // A backend checkpoint is deferred while a later Backend stage remains: the last Backend
        // stage is API at index 2, so indexes 0 and 1 give true, and API itself and Connect at 3
        // give false.
        Assert.Equal([true, true, false, false], Enumerable.Range(0, 4).Select(i => IncrementalScaffoldRunner.BackendCheckpointDeferred(stages, i)));

        string[] created = ["web/src/App.jsx", "web/src/api/client.js", "backend/Api/Program.cs", "backend/Api/Api.csproj", "docker-compose.yml"];
        // Frontend scope keeps the web/ files plus the root docker-compose.yml, backend scope
        // keeps only the backend/ files, and a Join stage keeps every created file whatever its
        // component.
        Assert.Equal(["web/src/App.jsx", "web/src/api/client.js", "docker-compose.yml"], IncrementalScaffoldRunner.ScopeToHalf(created, ScaffoldStageComponent.Frontend, ScaffoldStageKind.Domain));
        Assert.Equal(["backend/Api/Program.cs", "backend/Api/Api.csproj"], IncrementalScaffoldRunner.ScopeToHalf(created, ScaffoldStageComponent.Backend, ScaffoldStageKind.Domain));
        Assert.Equal(created, IncrementalScaffoldRunner.ScopeToHalf(created, ScaffoldStageComponent.Frontend, ScaffoldStageKind.Join));
    }

    [Fact]
    public async Task A_failed_join_puts_back_a_backend_file_it_rewrote()
    {
        var files = new FileSystemScaffoldFileGateway();
        // JoinBreaks fails the build only while src/api.js exists, so the Shell and API stages
        // pass and only the Connect join breaks it.
        var builds = new JoinBreaks(_root);
        var repair = new ScaffoldBuildRepairLoop(new ScaffoldBuildVerifier(builds, reuseBuilds: false), new NoFix(), files);
        // The join stage writes a frontend file and also rewrites backend/Api/Program.cs from "//
        // api" to "// wired", reaching into the other half.
        var generator = new Generator(stage => stage.Name switch
        {
            "Shell" => App,
            "API" => [new("backend/Api/Api.csproj", "<Project Sdk=\"Microsoft.NET.Sdk.Web\" />"), new("backend/Api/Program.cs", "// api\n")],
            _ => [new("src/api.js", "export const api = 1\n"), new("backend/Api/Program.cs", "// wired\n")],
        });
        var runner = new IncrementalScaffoldRunner(new Planner(
            new ScaffoldStage("Shell", "", BuildCheckpoint: true, Component: ScaffoldStageComponent.Frontend),
            new ScaffoldStage("API", "", BuildCheckpoint: true, Component: ScaffoldStageComponent.Backend),
            new ScaffoldStage("Connect", "", BuildCheckpoint: true, Kind: ScaffoldStageKind.Join, Component: ScaffoldStageComponent.Frontend)), generator, files, repair);

        await runner.RunAsync(_root, "a notes app with an API", _ => Task.CompletedTask, appDepth: "full");

        // Once the failed join is undone, its new file is gone and the backend file again holds
        // the API stage's content.
        Assert.False(File.Exists(Path.Combine(_root, "src", "api.js")));
        Assert.Equal("// api\n", File.ReadAllText(Path.Combine(_root, "backend", "Api", "Program.cs")));
    }

    private sealed class JoinBreaks(string root) : IBuildCommandRunner
    {
        public Task<BuildCommandOutcome> RunAsync(BuildCheck check, string workspaceRoot, CancellationToken cancellationToken = default)
            => Task.FromResult(File.Exists(Path.Combine(root, "src", "api.js"))
                ? BuildCommandOutcome.Ran(1, "src/api.js(1,1): error: Unexpected token", string.Empty)
                : BuildCommandOutcome.Ran(0, "ok", string.Empty));
    }

    [Fact]
    public void A_write_into_a_sibling_named_like_the_root_in_other_case_is_refused()
    {
        // Windows paths ignore case, so app and APP would be a single directory there and the case
        // check could not be exercised.
        if (OperatingSystem.IsWindows()) return;
        var root = Directory.CreateDirectory(Path.Combine(_root, "app")).FullName;
        Directory.CreateDirectory(Path.Combine(_root, "APP"));

        // ../APP/x.txt names a sibling that matches the root only when case is ignored, so the
        // gateway must refuse it and write nothing there.
        new FileSystemScaffoldFileGateway().Apply(root, [new ScaffoldFileEdit("../APP/x.txt", "outside")]);

        Assert.False(File.Exists(Path.Combine(_root, "APP", "x.txt")));
    }

    [Fact]
    public void A_malformed_stage_reply_still_keeps_its_complete_files()
    {
        // The first file object is complete, while the second has an unquoted value that makes the
        // whole reply invalid JSON.
        const string raw = "{\"files\":[{\"path\":\"src/a.js\",\"content\":\"export const a = 1\"},{\"path\": oops}]}";

        var payload = LlmScaffoldStageGenerator.ParseStageReply(raw);
        // ParseEdits must still recover src/a.js even though the full reply does not parse.
        var edits = LlmScaffoldStageGenerator.ParseEdits(new(payload, raw, 0, 0, 0, "stream"), null);

        Assert.Equal("src/a.js", Assert.Single(edits).TargetPath);
    }

    [Fact]
    public void A_solution_in_a_subfolder_keeps_its_entry_for_an_existing_sibling_project()
    {
        // The solution sits in src/, so its entry ..\api\Api.csproj resolves to api/Api.csproj,
        // which exists; no reference may be removed.
        ScaffoldFileSnapshot[] files =
        [
            new("src/App.sln", "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"Api\", \"..\\api\\Api.csproj\", \"{11111111-1111-1111-1111-111111111111}\"\nEndProject\n"),
            new("api/Api.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\" />"),
        ];

        Assert.Empty(ScaffoldSolutionGuard.RemoveMissingProjectReferences(files));
    }
}
