/*
 * Exercises ScaffoldBuildRepairLoop with an in-memory file gateway, a fake compiler that fails
 * while Program.cs contains "broken", and a fixer driven by a delegate that counts its calls. Each
 * test reseeds a broken project through RepairAsync, after which the loop verifies, asks the fixer
 * for edits, applies them through the gateway and verifies again, until the build passes, the
 * fixer proposes nothing, or the attempt budget runs out.
 */
using GarneTo.Api.Core.Agent.Recovery;
using Xunit;

namespace GarneToApi.Tests.Recovery;

public sealed class ScaffoldBuildRepairLoopTests : IDisposable
{
    private const string Program = "Api/Program.cs";
    private readonly string _root = Directory.CreateTempSubdirectory("repair-").FullName;
    private readonly Files _files = new();

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Keeps contents in a case-insensitive dictionary; Read gives null for an unknown path, and
    /// Delete reports only the paths it actually removed.
    /// </summary>
    private sealed class Files : IScaffoldFileGateway
    {
        public Dictionary<string, string> Content { get; } = new(StringComparer.OrdinalIgnoreCase);

        public string Read(string workspaceRoot, string relativePath) => Content.GetValueOrDefault(relativePath)!;

        public IReadOnlyList<string> Apply(string workspaceRoot, IReadOnlyList<ScaffoldFileEdit> edits)
        {
            foreach (var edit in edits) Content[edit.TargetPath] = edit.NewContent;
            return edits.Select(edit => edit.TargetPath).ToArray();
        }

        public IReadOnlyList<string> Delete(string workspaceRoot, IReadOnlyList<string> relativePaths)
            => relativePaths.Where(Content.Remove).ToArray();
    }

    // The build fails while Program.cs still holds the word "broken".
    private sealed class Compiler(Files files) : IBuildCommandRunner
    {
        /// <summary>
        /// Every check, whatever its label, is answered from the content of Program.cs alone.
        /// </summary>
        public Task<BuildCommandOutcome> RunAsync(BuildCheck check, string workspaceRoot, CancellationToken cancellationToken = default)
            => Task.FromResult(files.Read(workspaceRoot, Program).Contains("broken")
                ? BuildCommandOutcome.Ran(1, "Api/Program.cs(3,1): error CS1002: ; expected", string.Empty)
                : BuildCommandOutcome.Ran(0, "Build succeeded.", string.Empty));
    }

    private sealed class Fixer(Func<ScaffoldFixRequest, ScaffoldFixResult> propose) : IScaffoldBuildFixer
    {
        public int Calls { get; private set; }

        public Task<ScaffoldFixResult> ProposeFixAsync(ScaffoldFixRequest request, CancellationToken cancellationToken = default)
        {
            Calls++;
            return Task.FromResult(propose(request));
        }
    }

    /// <summary>
    /// Resets both files on each call so that earlier edits never carry over; attempts is the
    /// loop's repair budget.
    /// </summary>
    private Task<ScaffoldRepairReport> RepairAsync(Fixer fixer, int attempts)
    {
        _files.Content["Api/Api.csproj"] = "<Project Sdk=\"Microsoft.NET.Sdk\" />";
        _files.Content[Program] = "var x = 1\n// broken\n";
        var loop = new ScaffoldBuildRepairLoop(new ScaffoldBuildVerifier(new Compiler(_files), reuseBuilds: false), fixer, _files);
        return loop.VerifyAndRepairAsync(_root, ["Api/Api.csproj", Program], attempts);
    }

    [Fact]
    public async Task A_fix_that_makes_the_build_pass_ends_the_loop()
    {
        // The single fix removes "broken", so the next verification passes after one attempt and
        // Program.cs is reported as repaired.
        var fixer = new Fixer(_ => new ScaffoldFixResult("add the semicolon", [new ScaffoldFileEdit(Program, "var x = 1;\n// fixed\n")]));

        var report = await RepairAsync(fixer, attempts: 4);

        Assert.True(report.Verification.AllPassed);
        Assert.Equal(1, report.RepairAttempts);
        Assert.Equal([Program], report.RepairedFiles);
    }

    [Fact]
    public async Task The_loop_stops_when_the_fixer_proposes_nothing_or_the_budget_is_spent()
    {
        var silent = new Fixer(_ => ScaffoldFixResult.None);
        var nothing = await RepairAsync(silent, attempts: 4);
        // An empty proposal ends the loop after one fixer call with no attempt counted, and the
        // build stays failed.
        Assert.Equal((1, 0), (silent.Calls, nothing.RepairAttempts));
        Assert.True(nothing.Verification.AnyFailed);

        // Every proposed edit still contains "broken", so each attempt fails; with a budget of 2
        // the fixer is called twice and two attempts are counted. The text includes the feedback
        // count, so each attempt writes different content.
        var stubborn = new Fixer(request => new ScaffoldFixResult(null,
            [new ScaffoldFileEdit(Program, $"var x = 1\n// broken {request.PriorAttemptFeedback?.Count}\n// attempt\n")]));
        var spent = await RepairAsync(stubborn, attempts: 2);
        Assert.Equal((2, 2), (stubborn.Calls, spent.RepairAttempts));
        Assert.True(spent.Verification.AnyFailed);
    }
}
