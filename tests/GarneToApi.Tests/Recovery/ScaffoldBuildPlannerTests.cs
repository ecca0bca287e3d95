/*
 * Checks how ScaffoldBuildPlanner turns a list of created files into build commands: a .csproj
 * yields a dotnet build from the root, and a package.json with a build script yields an npm
 * install followed by npm run build in its folder. Manifests are read from disk, so each test
 * writes its package.json into a fresh temporary root before planning.
 */
using GarneTo.Api.Core.Agent.Recovery;
using Xunit;

namespace GarneToApi.Tests.Recovery;

public sealed class ScaffoldBuildPlannerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("planner-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private void Write(string path, string content)
    {
        var full = Path.Combine(_root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
    }

    [Fact]
    public void A_generated_api_and_web_app_plan_a_dotnet_build_then_install_and_build_the_web_app()
    {
        Write("web/package.json", """{ "scripts": { "build": "vite build" } }""");

        // The backslash in api\Api.csproj comes out as a forward slash in the command, and
        // README.md and App.tsx add no check.
        var checks = ScaffoldBuildPlanner.Plan(_root, ["api\\Api.csproj", "web/package.json", "web/src/App.tsx", "README.md"]);

        Assert.Equal(
            ["dotnet build \"api/Api.csproj\" --nologo", "npm install --include=dev --prefer-offline --no-audit --no-fund", "npm run build"],
            checks.Select(c => c.FileName + " " + c.Arguments));
        Assert.Equal(["", "web", "web"], checks.Select(c => c.RelativeWorkingDirectory));
        var install = checks[1];
        // The install blocks the build after it and is never cached, while the build itself is
        // cacheable.
        Assert.True(install.InstallsDependencies && install.BlocksDependents && !install.CacheableBuild);
        Assert.Equal(["package.json", "package-lock.json", "npm-shrinkwrap.json", ".npmrc"], install.DependencyInputs);
        Assert.True(checks[2].CacheableBuild);
    }

    [Fact]
    public void A_manifest_without_a_build_script_plans_no_npm_checks_and_the_dependency_stage_only_installs()
    {
        Write("web/package.json", """{ "scripts": { "dev": "vite" } }""");

        Assert.Empty(ScaffoldBuildPlanner.Plan(_root, ["web/package.json"]));
        // Without a build script Plan returns nothing, yet the Dependencies stage still plans the
        // install, and the .csproj adds no check at that stage.
        var install = Assert.Single(ScaffoldBuildPlanner.PlanFor(ScaffoldVerificationStage.Dependencies, _root, ["web/package.json", "api/Api.csproj"]));
        Assert.Equal("npm install (web)", install.Label);
    }
}
