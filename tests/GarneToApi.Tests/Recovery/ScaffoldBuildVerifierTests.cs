/*
 * Checks how ScaffoldBuildVerifier classifies outcomes from a fake command runner that records
 * each check label and answers through a delegate. A zero exit passes, a failed install fails with
 * its stderr lines and stops the build behind it, and a missing toolchain counts as skipped, so
 * neither AnyFailed nor AllPassed holds.
 */
using GarneTo.Api.Core.Agent.Recovery;
using Xunit;

namespace GarneToApi.Tests.Recovery;

public sealed class ScaffoldBuildVerifierTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("verifier-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private sealed class Runner(Func<BuildCheck, BuildCommandOutcome> answer) : IBuildCommandRunner
    {
        public List<string> Ran { get; } = [];

        public Task<BuildCommandOutcome> RunAsync(BuildCheck check, string workspaceRoot, CancellationToken cancellationToken = default)
        {
            Ran.Add(check.Label);
            return Task.FromResult(answer(check));
        }
    }

    [Fact]
    public async Task A_build_that_exits_zero_passes()
    {
        var runner = new Runner(_ => BuildCommandOutcome.Ran(0, "Build succeeded.", string.Empty));

        // Only the .csproj yields a check, labelled with the project file name; Program.cs adds
        // none.
        var report = await new ScaffoldBuildVerifier(runner, reuseBuilds: false).VerifyAsync(_root, ["Api/Api.csproj", "Api/Program.cs"]);

        Assert.Equal(["dotnet build (Api.csproj)"], runner.Ran);
        Assert.True(report.Verified && report.AllPassed);
    }

    [Fact]
    public async Task A_failed_install_fails_with_its_error_lines_and_stops_the_build_behind_it()
    {
        // Installs fail with npm error lines on stderr, and any other check would succeed, so a
        // build label in Ran would mean the failed install did not block it.
        var runner = new Runner(check => check.InstallsDependencies
            ? BuildCommandOutcome.Ran(1, "added 0 packages", "npm ERR! code E404\nnpm ERR! 404 Not Found - GET https://registry.npmjs.org/left-padd")
            : BuildCommandOutcome.Ran(0, string.Empty, string.Empty));

        var report = await new ScaffoldBuildVerifier(runner, reuseBuilds: false).VerifyAsync(_root, ["web/package.json"]);

        Assert.Equal(["npm install (web)"], runner.Ran);
        var failed = Assert.Single(report.Checks);
        Assert.Equal(ScaffoldCheckStatus.Failed, failed.Status);
        // The stderr error line is carried into the failed check's Errors unchanged.
        Assert.Contains("npm ERR! 404 Not Found - GET https://registry.npmjs.org/left-padd", failed.Errors);
        Assert.True(report.AnyFailed);
        Assert.False(report.AllPassed);
    }

    [Fact]
    public async Task A_missing_toolchain_is_a_skip_not_a_pass()
    {
        var runner = new Runner(_ => BuildCommandOutcome.ToolchainMissing("dotnet is not installed"));

        var report = await new ScaffoldBuildVerifier(runner, reuseBuilds: false).VerifyAsync(_root, ["Api/Api.csproj"]);

        // ToolchainMissing becomes Skipped, which counts as neither a failure nor a pass.
        Assert.Equal(ScaffoldCheckStatus.Skipped, Assert.Single(report.Checks).Status);
        Assert.False(report.AnyFailed);
        Assert.False(report.AllPassed);
    }
}
