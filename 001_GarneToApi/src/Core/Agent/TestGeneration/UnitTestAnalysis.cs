/*
 * Holds the instruction text for the planning step of test generation, and a selector that picks
 * the right text for the requested test levels. The agent's JSON reply to that text is parsed by
 * UnitTestPlan.Read, and its `setup` by TestFrameworkSetup.Read, so the field names spelled out in
 * Brief have to stay in step with those readers. UnitTestDraft carries one written file with its
 * reason, and its suspected defects default to an empty array rather than null.
 */
namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// The analysis half of the unit-test workflow: the brief for an agent session over the active project that finds the
/// code worth testing, reads the project's existing tests and setup, and returns a <see cref="UnitTestPlan"/> - which
/// test files to write, what each must cover, and (when the project has no framework yet) what to add for one.
/// </summary>
public static class UnitTestAnalysis
{
    /// <summary>
    /// Public constant set to 20. Because it is const, its value is copied into every assembly that
    /// references it, so a change only takes effect once those callers are rebuilt.
    /// </summary>
    public const int MaxFilesRead = 20;

    /// <summary>
    /// The reply shape this text requests is exactly what UnitTestPlan.Read parses: test_plan.tests
    /// with path, action, covers, cases, context and suspected {case, data}, plus setup with
    /// ecosystem, framework, directory, devDependencies, testScript and files. A key renamed here
    /// but not in the readers is silently dropped rather than rejected. The limit of 8 test files
    /// matches UnitTestPlan.MaxTests, which cuts any extra entries. Lines end in \r\n, and the
    /// opening sentence is matched literally by BriefFor.
    /// </summary>
    public const string Brief =
        "THIS RUN PLANS UNIT TESTS. Analyse what tests are needed; do not write any - a writer writes each test file from your plan.\r\n" +
        "- Find the code the user wants tested: what they named (files, a feature, an area); \"new changes\", \"my changes\" or\r\n" +
        "  \"what I just added\" means the code that changed - see it with `git status` and `git diff` (or `git diff HEAD~1`).\r\n" +
        "  With nothing named, the code with logic worth testing: services, utilities, stores, hooks, validation, calculations.\r\n" +
        "  Not files that only declare types, constants or seed data, and not markup with no logic.\r\n" +
        "- Read that code, and the TESTS THAT ALREADY EXIST for it (test files next to it or in the test folder) and the test\r\n" +
        "  setup (the test framework in the manifest, its config). Plan only what is missing: a behaviour or branch with no test,\r\n" +
        "  or a change the existing tests do not cover. A unit that already has a test file is EXTENDED - never a second file.\r\n" +
        "- Each case states the code's CONTRACT - what its names, doc comments and callers say it should do. Where the code\r\n" +
        "  seems to do something else, plan the case as the contract states it (the run reports a likely bug; nothing is fixed)\r\n" +
        "  AND list it under \"suspected\" with the data that exposes it: input where the wrong behaviour changes the result -\r\n" +
        "  never data where a limit, a clamp, an empty list or a default hides the difference.\r\n" +
        "- Read every condition the code COMBINES (and / or, checks that short-circuit, a value that falls back to a default)\r\n" +
        "  against what its names promise: an input named required, mandatory or must that the code lets through when it is\r\n" +
        "  absent, an allow-list that is not checked, a rule that should need two things but needs either one. That is the\r\n" +
        "  most likely bug in a rule - plan it before edge cases you invent yourself.\r\n" +
        "- Note what the code needs from the test environment: browser APIs (window, document, localStorage, sessionStorage)\r\n" +
        "  need a DOM environment (e.g. jsdom); network calls need to be faked; dates and randomness need to be controlled.\r\n" +
        "- \"context\": the other files the test writer needs open beyond the code under test - the interfaces, types, models and\r\n" +
        "  services a test constructs or fakes. Essential where there are no file imports to follow (C#, Go, Java). At most 6.\r\n" +
        "- A test goes where the project's tests for that code live, in the code's own language: a C# class's test in the .NET\r\n" +
        "  test project, a Python module's test in its tests folder, a TypeScript module's next to it or in its test folder.\r\n" +
        "- When the code's part of the project declares NO test framework, choose one that fits it with the code in view and say\r\n" +
        "  how to add it in \"setup\", with its \"ecosystem\":\r\n" +
        "  - \"node\": the dev dependencies with versions (a Vite app: vitest; jsdom when the code uses browser APIs), the \"test\"\r\n" +
        "    script that runs the suite ONCE and exits (never a watch mode), any config or setup file it needs (e.g.\r\n" +
        "    vitest.config.ts with the environment, and every setup file that config names), and \"directory\" - the folder of the\r\n" +
        "    package.json to add it to (\"\" for the root).\r\n" +
        "  - \"dotnet\": a NEW test project in \"files\" - e.g. tests/Api.Tests/Api.Tests.csproj with the TargetFramework of the\r\n" +
        "    project under test, PackageReferences Microsoft.NET.Test.Sdk, xunit and xunit.runner.visualstudio (plus a mocking\r\n" +
        "    library if the code takes interfaces), and a ProjectReference to the project under test by its relative path;\r\n" +
        "    \"directory\" is the test project's folder; \"devDependencies\" is {}.\r\n" +
        "  - \"python\": \"devDependencies\" are pip packages with pip version specifiers ({\"pytest\": \">=8.0\"}), \"files\" a pytest.ini\r\n" +
        "    (and a conftest.py if the tests need shared fixtures or the package on the import path), \"directory\" the folder\r\n" +
        "    holding the project's requirements or pyproject.\r\n" +
        "  Otherwise \"setup\" is null.\r\n" +
        "Then return:\r\n" +
        "{\"action\":\"final\",\"kind\":\"plan\",\"content\":\"one or two plain sentences to the user, in your own words: what you will test and why\",\r\n" +
        " \"test_plan\":{\"tests\":[{\"path\":\"src/services/leaveService.test.ts\",\"action\":\"create\" | \"extend\",\r\n" +
        "                        \"covers\":[\"src/services/leaveService.ts\"],\"cases\":[\"each behaviour the file must test, one line each\"],\r\n" +
        "                        \"context\":[\"other files the writer needs\"],\r\n" +
        "                        \"suspected\":[{\"case\":\"the contract the code seems to break\",\"data\":\"the input that exposes it\"}]}],\r\n" +
        "              \"setup\": null | {\"ecosystem\":\"node\" | \"dotnet\" | \"python\",\"framework\":\"vitest\",\"directory\":\"\",\r\n" +
        "                               \"devDependencies\":{\"vitest\":\"^2.1.9\"},\"testScript\":\"vitest run\",\r\n" +
        "                               \"files\":[{\"path\":\"vitest.config.ts\",\"content\":\"...\"}]}}}\r\n" +
        "At most 8 test files, the most valuable first. If nothing needs a test, or the request is unclear, say so with\r\n" +
        "kind=direct_answer or ask with kind=clarification_request instead.";

    /// <summary>
    /// Chooses the brief from the requested test levels. For example, null, ["unit"] or ["e2e"]
    /// return Brief unchanged. ["api"] returns Brief headed "THIS RUN PLANS API TESTS.", then a
    /// newline, then ApiBrief. ["unit","api"] gets the heading "UNIT AND API TESTS." instead.
    /// </summary>
    public static string BriefFor(IReadOnlyList<string>? levels)
    {
        // Enumerable.Contains uses default string equality, which is case-sensitive. So "API" or
        // "Api" does not turn on API planning, and the plain unit brief is returned.
        if (levels is null || !Enumerable.Contains(levels, "api")) return Brief;
        // The Replace that follows uses an ordinal match on Brief's opening sentence. If that
        // sentence is ever reworded, nothing is replaced: the heading stays "UNIT TESTS" while
        // ApiBrief is still appended.
        var unit = Enumerable.Contains(levels, "unit");
        return Brief.Replace(
            "THIS RUN PLANS UNIT TESTS.",
            unit ? "THIS RUN PLANS UNIT AND API TESTS." : "THIS RUN PLANS API TESTS.",
            StringComparison.Ordinal) + "\n" + ApiBrief;
    }

    /// <summary>
    /// Appended after Brief, and only by BriefFor. It adds API-test rules on top of the unit rules
    /// instead of replacing them, so the return shape and the limit of eight files from Brief still
    /// apply. Package names listed here must fit the `setup` forms Brief describes for each
    /// ecosystem.
    /// </summary>
    public const string ApiBrief =
        "API TESTS: for each endpoint the user wants covered, plan a test file that calls it over HTTP through the framework's\r\n" +
        "IN-PROCESS test host - never a running server or a real network:\r\n" +
        "Product code is never changed to make it testable - the tests reach the app as it is:\r\n" +
        "- ASP.NET Core: WebApplicationFactory<T> (package Microsoft.AspNetCore.Mvc.Testing), where T is any PUBLIC type of the\r\n" +
        "  API project (a controller, a service, a model) - the factory finds the app through that type's assembly, so it works\r\n" +
        "  when Program is not public. Replace the database in ConfigureWebHost by an in-memory or SQLite one.\r\n" +
        "- Express / Node: supertest against the app the module exports; when the app is only listened on and never exported,\r\n" +
        "  plan no API test for it and say why in \"summary\".\r\n" +
        "- FastAPI: TestClient(app). Flask: app.test_client(). Django: the test Client.\r\n" +
        "Seed the data each case needs through the app's own storage, then assert the status code and the response fields a\r\n" +
        "client relies on - one case per behaviour: success, validation failure, not found, and authorisation where the endpoint\r\n" +
        "has it. List the host package in \"setup\" when the project lacks it (dotnet: Microsoft.AspNetCore.Mvc.Testing in the test\r\n" +
        "project's \"files\"; node: supertest in \"devDependencies\"; python: httpx for FastAPI's TestClient).";
}

/// <summary>
/// One file the writer produced: its path, its full content, and a one-line reason naming what it checks.
/// </summary>
public sealed record UnitTestDraft(string Path, string Content, string Why)
{
    /// <summary>
    /// Suspected product defects this file exposes, each pairing the contract the code breaks with the data that
    /// breaks it.
    /// </summary>
    public IReadOnlyList<SuspectedDefect> Suspected { get; init; } = Array.Empty<SuspectedDefect>();
}
