/*
 * Covers three pieces of test generation. Discovery finds the suites a workspace declares.
 * UnitTestPlan.Read parses a model's JSON test plan. TestsOnlyScope.Split sorts proposed patches
 * into those a tests-only run may keep and those it must refuse.
 */
using System.Text.Json;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.TestGeneration;
using GarneToApi.Tests.Tools;
using Xunit;

namespace GarneToApi.Tests.Verification;

public class TestGenerationTests
{
    [Fact]
    public void Small_typescript_project_declaring_vitest_and_jest_gets_one_vitest_suite_run_through_npm()
    {
        // The package.json under node_modules declares jest and would be a second suite if it were
        // read, so Assert.Single below also proves that folder is skipped. The root declares both
        // jest and vitest but its test script runs vitest.
        using var project = new TempWorkspace(
            ("package.json", """{"scripts":{"test":"vitest"},"devDependencies":{"jest":"^29.0.0","vitest":"^2.0.0"}}"""),
            ("tsconfig.json", "{}"),
            ("src/sum.ts", "export const sum = (a: number, b: number) => a + b;"),
            ("src/sum.test.ts", "import { sum } from './sum';"),
            ("node_modules/lib/package.json", """{"scripts":{"test":"jest"},"devDependencies":{"jest":"1"}}"""));

        var suite = Assert.Single(DeclaredTestSuiteDiscovery.Discover(project.Root));

        // The expected command is npm with "test -- --run" as arguments, and the working directory
        // is empty, meaning the workspace root.
        Assert.Equal(("vitest", "typescript", "npm", "test -- --run", ""), (suite.Framework, suite.Language, suite.Command, suite.Arguments, suite.WorkingDirectory));
        Assert.Equal("src/sum.test.ts", suite.ExampleTestPath);
    }

    [Fact]
    public void Test_plan_keeps_workspace_paths_once_and_reads_the_framework_setup()
    {
        // Of the four entries, the second differs from the first only in letter case, the third
        // leaves the workspace and the fourth has no path. Only the first entry is expected to
        // survive.
        using var document = JsonDocument.Parse("""
            {"test_plan":{"tests":[
              {"path":"src/sum.test.ts","action":"EXTEND","covers":["src/sum.ts"],"cases":["adds"]},
              {"path":"Src/Sum.test.ts"},
              {"path":"../outside.test.ts"},
              {"cases":["no path"]}],
             "setup":{"framework":"xunit","ecosystem":"dotnet","directory":"tests/App.Tests/","devDependencies":{"xunit":"2.9.3","coverlet":7}}}}
            """);

        var plan = UnitTestPlan.Read(document.RootElement)!;

        var test = Assert.Single(plan.Tests);
        Assert.True(test.Extends);
        Assert.Equal(["src/sum.ts"], test.Covers);
        // The directory is given with a trailing slash, and the expected value has it removed.
        Assert.Equal(("xunit", TestEcosystem.Dotnet, "tests/App.Tests"), (plan.Setup!.Framework, plan.Setup.Ecosystem, plan.Setup.Directory));
        // coverlet's version is the number 7, not a string, and is expected to be read as
        // "latest".
        Assert.Equal("latest", plan.Setup.DevDependencies["coverlet"]);
        // A plan whose only test points outside the workspace has no tests left, and Read is
        // expected to return null for the whole plan.
        Assert.Null(UnitTestPlan.Read(JsonDocument.Parse("""{"test_plan":{"tests":[{"path":"../x.test.ts"}]}}""").RootElement));
    }

    [Fact]
    public void Tests_only_scope_keeps_new_files_and_existing_tests_and_refuses_other_existing_files()
    {
        using var project = new TempWorkspace(("src/sum.ts", "x"), ("src/sum.test.ts", "y"), ("tests/test_calc.py", "z"));
        // Only TargetPath is set on each patch; the split is judged by path and by whether the
        // file is already on disk.
        PendingApprovalPatch Patch(string path) => new() { TargetPath = path };

        // src/new.ts is not on disk, so it counts as a new file. src/sum.ts exists and is not a
        // test, so it is the one refused. Kept patches keep their input order.
        var split = TestsOnlyScope.Split([Patch("src/sum.ts"), Patch("src/sum.test.ts"), Patch("tests/test_calc.py"), Patch("src/new.ts")], project.Root);

        Assert.Equal(["src/sum.test.ts", "tests/test_calc.py", "src/new.ts"], split.Kept.Select(patch => patch.TargetPath));
        Assert.Equal(["src/sum.ts"], split.Refused);
    }
}
