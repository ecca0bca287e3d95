/*
 * Checks DependencyUpgradeProof. It runs the workspace's test command only when the suite was
 * added in the workspace's uncommitted changes and the declared display matches the command it
 * would run. The runner records each command and always reports exit 1 with "1 failing: total", so
 * any run it performs turns into a refuted verdict. A real git repository makes the tests folder
 * first untracked, then committed.
 */
using System.Diagnostics;
using GarneTo.Api.Core.Agent.Dependencies;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Verification;
using Xunit;

namespace GarneToApi.Tests.Verification;

public class DependencyUpgradeProofTests
{
    private sealed class FailingRunner : IBuildCommandRunner
    {
        public List<string> Ran { get; } = [];
        public Task<BuildCommandOutcome> RunAsync(BuildCheck check, string workspaceRoot, CancellationToken cancellationToken = default)
        {
            Ran.Add(check.FileName + " " + check.Arguments);
            return Task.FromResult(BuildCommandOutcome.Ran(1, "1 failing: total", ""));
        }
    }

    [Fact]
    public async Task Only_a_suite_added_in_this_workspace_that_runs_exactly_the_command_is_run_and_its_failure_refutes()
    {
        var root = Directory.CreateTempSubdirectory("garneto-upgrade-").FullName;
        File.WriteAllText(Path.Combine(root, "package.json"), """{"scripts":{"test":"jest"},"devDependencies":{"jest":"29.0.0"}}""");
        Directory.CreateDirectory(Path.Combine(root, "tests"));
        File.WriteAllText(Path.Combine(root, "tests", "total.test.js"), "test('total', () => {});");
        // Passes the identity inline so that commit works without any global git configuration,
        // and waits for exit so the steps happen in order.
        void Git(params string[] arguments)
        {
            var start = new ProcessStartInfo("git") { WorkingDirectory = root, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in (string[])["-c", "user.name=t", "-c", "user.email=t@t", .. arguments]) start.ArgumentList.Add(argument);
            using var process = Process.Start(start)!; process.WaitForExit();
        }
        // A fresh repository with no commits, so the tests folder counts as newly added.
        Git("init", "-q");
        // The arguments contain doubled spaces, while the display is single-spaced. The recorded
        // run below shows the runner received the single-spaced form.
        var command = new DependencyCommand("npm", "test  --  --watchAll=false --ci", "npm test -- --watchAll=false --ci", false, false) { Manifest = "package.json" };
        var runner = new FailingRunner();

        var added = await new DependencyUpgradeProof(runner).RunAsync(root, command, CancellationToken.None);
        // A display of "npm test" does not match what the arguments would run, so the proof ends
        // as couldNotRun without running anything.
        var other = await new DependencyUpgradeProof(runner).RunAsync(root, command with { Display = "npm test" }, CancellationToken.None);
        // Once committed, the suite is no longer new to this workspace, so the next proof also
        // declines to run.
        Git("add", "-A"); Git("commit", "-q", "-m", "tests");
        var committed = await new DependencyUpgradeProof(runner).RunAsync(root, command, CancellationToken.None);

        Assert.Equal(("refuted", "1 failing: total"), (added.Verdict, added.Reason?.Trim()));
        Assert.Equal("dependencyCompatibility", added.Kind);
        Assert.Equal("couldNotRun", other.Verdict);
        Assert.Equal("couldNotRun", committed.Verdict);
        // Only the first proof reached the runner; both later ones stopped before running.
        Assert.Equal(["npm test -- --watchAll=false --ci"], runner.Ran);
        Directory.Delete(root, true);
    }
}
