/*
 * Builds prompts that ask a language model to write, rework or triage one unit test file, and
 * turns the model's JSON replies into drafts or repair verdicts. Each public method puts together
 * a user message in a StringBuilder from the plan, the test file, any suspected defects and the
 * source files. It then calls AskAsync with a fixed system prompt, a template id and a 6,000-token
 * completion cap. AskAsync sends one JSON-object request through the caller's provider and parses
 * the reply, turning most failures into null, which each public method passes on as a null result.
 * RepairAsync also maps the reply's "side" to a fault side and reads per-failure lists out of its
 * "failures" array.
 */
using System.Text;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Writes the unit test files through the user's selected model.
///
/// One call per test file, made with the model's own structured output, so what comes back is a file's content and
/// nothing the model wrapped around it. Nothing is ever applied here: the file is handed back as a draft.
/// </summary>
public sealed class LlmUnitTestAuthor : IUnitTestAuthor
{
    /// <summary>
    /// Used only by AskAsync, to log calls that failed before they are turned into a null answer.
    /// </summary>
    private readonly ILogger<LlmUnitTestAuthor> _logger;

    public LlmUnitTestAuthor(ILogger<LlmUnitTestAuthor> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// System prompt for WriteAsync; the reply shape it asks for, {"content", "why"}, is exactly
    /// what WriteAsync reads back.
    /// </summary>
    private const string WritePrompt =
        """
        You write ONE unit test file for code that already exists, from a test plan: the cases the plan lists, through the
        code's exported API, the way a careful engineer would.
        Test the code's CONTRACT - what its names, doc comments, types and callers say it does - not merely whatever it
        returns today. Choose data that would expose a wrong implementation: a case that passes only because its data hides
        the difference (a clamp at zero, an empty list, a default) proves nothing. For example, for `refund(order)` documented
        as "refunds a paid order", test that an unpaid order is NOT refunded using a customer whose balance a wrong refund
        would visibly change. Where the code plainly contradicts its own contract, still assert the contract: the test will
        fail and be reported as a likely bug - you never change the code.
        Rules:
        - Use the project's declared framework and follow the example test when one is given: same imports, same style.
        - When you are given the test file as it stands, EXTEND it: keep every test in it exactly as it is and add the
          planned cases. Return the whole file.
        - Import the code under test by its real relative path from the test file. Use only exports you can see in the source.
        - Expected values come from the code's contract and the data you are shown (its seed data, its constants) - never
          invent a rule its names, doc comments or types do not state. When the code depends on the current date or random values, control them (fake timers, a
          fixed date) instead of asserting on today's values.
        - Tests are independent: reset any shared state (a module-level store, localStorage) between tests.
        - Never write two tests that no code can satisfy together (one expecting a throw where another expects nothing to
          happen). When a planned case and a suspected defect disagree about the same behaviour, keep the one the code's
          contract states and leave the other out.
        - No network, no real timers waiting, no files outside the test.
        - Do not change any product code. You write this one test file and nothing else.
        - An API test reaches the app through the framework's in-process host as the app is. ASP.NET Core:
          WebApplicationFactory<T> where T is a PUBLIC type of the API project you can see (a controller, a service, a model) -
          `Program` only when its source declares it public; top-level statements make it internal.
        Reply with JSON only: {"content": "the whole test file", "why": "what it covers, one sentence"}
        """;

    /// <summary>
    /// Same text as WritePrompt at internal visibility, so other code in the assembly can read the
    /// prompt while the constant itself stays private.
    /// </summary>
    internal const string WritePromptText = WritePrompt;

    /// <summary>
    /// Reworks a test file that was written to expose suspected defects and passed anyway: either the code has no such
    /// defect, and nothing comes back, or the test's data hid the difference, and the file comes back with that data changed.
    /// </summary>
    public async Task<UnitTestDraft> ExposeAsync(
        UnitTestDraft test,
        IReadOnlyList<UnitSource> sources,
        DeclaredTestSuite suite,
        ILLMProvider provider,
        CancellationToken cancellationToken)
    {
        // Sections go in this order: framework, the suspected defects (an empty string when there
        // are none), the test file that passed, then the sources after it.
        var user = new StringBuilder()
            .AppendLine($"Framework: {suite.Framework} ({suite.Language}).")
            .Append(Suspected(test.Suspected, "the tests written to expose these passed"))
            .AppendLine($"--- test file {test.Path} (passed)")
            .AppendLine(test.Content)
            .AppendLine();
        AppendSources(user, sources);
        // The expose template id goes with ExposePrompt; the reply is a whole file or a null
        // "content".
        var answer = await AskAsync("author.unit.tests.expose.v1", ExposePrompt, user.ToString(), 6_000, provider, cancellationToken).ConfigureAwait(false);
        // A failed call gives a null answer, and the model answers {"content": null} when it finds
        // the code has no defect; both end up as no content here.
        var content = answer is { } a ? UnitTestJson.Text(a, "content") : null;
        // A reply that is blank or identical to the current file counts as "no defect": the method
        // returns null even though the signature is non-nullable. Otherwise it returns a copy of
        // the draft with the new content and keeps the old Why when the reply has none.
        return string.IsNullOrWhiteSpace(content) || content == test.Content
            ? null!
            : test with { Content = content, Why = UnitTestJson.Text(answer!.Value, "why") ?? test.Why };
    }

    /// <summary>
    /// System prompt for ExposeAsync: the model traces the passing test by hand and returns either
    /// null content or the file with only the hiding data changed.
    /// </summary>
    private const string ExposePrompt =
        """
        A unit test file was written to expose suspected defects in existing code, and it PASSED against that code. A test
        meant to expose a defect that passes has proved one of two things - find out which by tracing the code by hand with
        the exact data each such test uses:
        - the code does NOT have the defect: with any data, it does what its contract says. Reply {"content": null, "why": "..."}.
        - the test's data HIDES the difference: with this data the wrong behaviour and the right one give the same result (a
          value already at a limit or clamped at zero, an empty list, a default, a record the wrong branch never touches).
          Return the whole file with only those tests' data changed so the wrong behaviour would change the result - keep
          every other test exactly as it is, and still assert the contract. Reply {"content": "the whole file", "why": "..."}.
        Never change product code. Reply with JSON only.
        """;

    /// <summary>
    /// The suspected defects of a test file as a prompt section under the given instruction; empty when there are none.
    /// </summary>
    private static string Suspected(IReadOnlyList<SuspectedDefect> suspected, string instruction)
        => suspected.Count == 0
            ? string.Empty
            : $"Suspected defects ({instruction}):\n{string.Join("\n", suspected.Select(d => $"- {d.Case} - data: {d.Data}"))}\n\n";

    /// <summary>
    /// System prompt for RepairAsync. The reply's top-level "side" can only be mapped to code,
    /// environment or test; "contradicted" appears only per failure and is read by Contradictions.
    /// </summary>
    private const string RepairPrompt =
        """
        A unit test written for existing code failed. Decide whose fault it is - for EVERY failing test in the runner's output,
        one by one: list each in "failures" as {"test": "its name as printed", "side": "test" | "code" | "environment" | "contradicted"}.
        The overall "side" is "environment" when any failure is; else "code" when any is; else "test". Every failure whose
        side is "test" is corrected in "content" (the whole file), whatever the overall side - a file that still holds a wrong
        test would make a bug fix change the code to satisfy it.
        - "test": the test is wrong - a wrong import, a wrong expectation of what the code does, missing setup in the test,
          shared state leaking between tests, a type the test cannot reach (inaccessible due to its protection level - e.g.
          WebApplicationFactory<Program> over an internal Program: use a PUBLIC type of that project instead). Return the whole
          corrected test file in "content".
        - "environment": the tests cannot run where they run - the code uses browser APIs (window, document, localStorage) and
          the test environment has no DOM, a package the tests need is missing, the config points at the wrong place. Return
          what must change in "environment": {"devDependencies": {"name": "version"} to add, "files": [{"path", "content"}] -
          each config file whole}. You are shown the setup as it stands. Return "content" too only if the test must also change.
        - "code": the test asserts what the code should plainly do and the code does something else - a likely bug in the
          product. Do NOT weaken the test that exposes it; explain the bug in one sentence. When OTHER tests in the file failed
          because they are wrong, return the whole file in "content" with only those corrected and the bug's test unchanged;
          otherwise "content" is null. Also say:
          - "contract": "stated" when the code itself states the behaviour the test asserts - a doc comment, a spec, a type, a
            caller that relies on it - so the code is wrong and will be fixed; "inferred" when the expectation comes only
            from a name or a reasonable guess, so the code may be right and the test wrong.
          - "where": the bug's place in the code, as "path:line".
          - "question": when the contract is inferred, one plain question to the user that settles which is right.
        - "contradicted": before calling a failure "code", read the file's OTHER tests. When a test that PASSES asserts the
          opposite of the failing one - no code can satisfy both (one expects a throw, the other expects nothing to happen) -
          the file contradicts itself and the code cannot be judged from it. Take the failing test OUT of "content" (the whole
          file without it), name the passing test in "contradicts", and put in "question" one plain question to the user that
          settles which behaviour is right. It is never a bug to fix.
        Prefer "test" or "environment" unless the code's behaviour is clearly a defect. Never change product code.
        Reply with JSON only: {"side": "test" | "environment" | "code", "content": "... or null", "environment": {...} or null,
         "failures": [{"test": "...", "side": "test" | "code" | "environment" | "contradicted", "contradicts": "... or null", "question": "... or null"}],
         "contract": "stated" | "inferred", "where": "path:line", "question": "... or null", "why": "one sentence"}
        """;

    /// <summary>
    /// Same text as RepairPrompt, reachable from within the assembly.
    /// </summary>
    internal const string RepairPromptText = RepairPrompt;

    /// <summary>
    /// Drafts one planned test file, either new or as an extension of the file already on disk, and
    /// returns null when the model gives back no usable content.
    /// </summary>
    public async Task<UnitTestDraft> WriteAsync(
        string request,
        PlannedTest test,
        IReadOnlyList<UnitSource> sources,
        string existingTest,
        DeclaredTestSuite suite,
        string exampleTest,
        ILLMProvider provider,
        CancellationToken cancellationToken)
    {
        // Sections go in order: the user's request, the target path, what the file covers, the
        // cases one per line, then the suspected defects. The suspected defects are told to be
        // asserted as the contract states and are expected to fail. The section ends with the
        // framework and the exact command the suite runs with.
        var user = new StringBuilder()
            .AppendLine("Request:")
            .AppendLine(request)
            .AppendLine()
            .AppendLine($"Test file: {test.Path}")
            .AppendLine($"Code it covers: {string.Join(", ", test.Covers)}")
            .AppendLine("Cases to test:")
            .AppendLine(string.Join("\n", test.Cases.Select(static c => "- " + c)))
            .AppendLine()
            .Append(Suspected(test.Suspected, "assert each as the contract states, with exactly this data - such a test is expected to fail"))
            .AppendLine($"Framework: {suite.Framework} ({suite.Language}); the suite runs with `{suite.Command} {suite.Arguments}` in '{suite.WorkingDirectory}'.")
            .AppendLine();
        // Only a null existingTest means a new file. An empty string still counts as an existing
        // file: it is sent as the file "as it stands" and it keeps the example test out.
        if (existingTest is not null)
        {
            user.AppendLine($"--- {test.Path} as it stands (extend it, keeping every test)")
                .AppendLine(existingTest)
                .AppendLine();
        }
        AppendSources(user, sources);
        // The example test is sent only for a new file, because an existing file already shows the
        // project's style. It is cut to MaxExampleCharacters: a 20,000-character example sends
        // only its first 12,000 characters.
        if (!string.IsNullOrWhiteSpace(exampleTest) && existingTest is null)
        {
            user.AppendLine("An existing test in this project, to follow:")
                .AppendLine(exampleTest.Length > MaxExampleCharacters ? exampleTest[..MaxExampleCharacters] : exampleTest);
        }

        // The write template id goes with WritePrompt, with the same 6,000-token cap as the other
        // calls.
        var answer = await AskAsync("author.unit.tests.write.v4", WritePrompt, user.ToString(), 6_000, provider, cancellationToken)
            .ConfigureAwait(false);
        var content = answer is { } a ? UnitTestJson.Text(a, "content") : null;
        // A blank or missing "content" gives null. Otherwise a fresh draft at the planned path,
        // with an empty Why when the reply gives none.
        return string.IsNullOrWhiteSpace(content)
            ? null!
            : new UnitTestDraft(test.Path, content!, UnitTestJson.Text(answer!.Value, "why") ?? string.Empty);
    }

    /// <summary>Enough of an existing test file to show how the project writes tests, without buying a huge prompt.</summary>
    private const int MaxExampleCharacters = 12_000;

    /// <summary>
    /// Asks the model to blame each failing test on the test, the code or the environment, and
    /// turns the answer into a UnitTestRepair. It returns null when the call fails or the verdict
    /// carries nothing to act on.
    /// </summary>
    public async Task<UnitTestRepair> RepairAsync(
        UnitTestDraft test,
        string failure,
        IReadOnlyList<UnitSource> sources,
        IReadOnlyList<UnitSource> setupFiles,
        DeclaredTestSuite suite,
        ILLMProvider provider,
        CancellationToken cancellationToken)
    {
        // The runner's printed output goes straight after the test file, so the model can match
        // failing test names to the file. The suspected-defect note tells it that failures on
        // those tests belong to the code by default.
        var user = new StringBuilder()
            .AppendLine($"Framework: {suite.Framework} ({suite.Language}).")
            .AppendLine($"--- test file {test.Path}")
            .AppendLine(test.Content)
            .AppendLine()
            .AppendLine("--- what the runner printed")
            .AppendLine(failure)
            .AppendLine()
            .Append(Suspected(test.Suspected, "this test was written to expose these - a failure on one is the code's unless the test itself is wrong"));
        // Setup files are shown whole so that an "environment" answer can return each config file
        // rewritten against the setup as it stands.
        foreach (var file in setupFiles)
        {
            user.AppendLine($"--- test setup: {file.Path}").AppendLine(file.Content).AppendLine();
        }
        AppendSources(user, sources);

        var answer = await AskAsync("author.unit.tests.repair.v5", RepairPrompt, user.ToString(), 6_000, provider, cancellationToken)
            .ConfigureAwait(false);
        // A failed or unparseable call leaves nothing to judge, so no repair is returned.
        if (answer is not { } json)
        {
            return null!;
        }

        // The comparison ignores case: "Environment" maps to Environment. A missing "side",
        // "contradicted" or any other value falls through to Test.
        var side = (UnitTestJson.Text(json, "side") ?? string.Empty).ToLowerInvariant() switch
        {
            "code" => UnitTestFaultSide.Code,
            "environment" => UnitTestFaultSide.Environment,
            _ => UnitTestFaultSide.Test,
        };
        var content = UnitTestJson.Text(json, "content");
        // The environment section is read only when the reply has an "environment" property, using
        // the suite's framework.
        var environment = json.TryGetProperty("environment", out var setup) ? TestFrameworkSetup.Read(setup, suite.Framework) : null;
        var why = UnitTestJson.Text(json, "why") ?? string.Empty;

        // A Test verdict without content and an Environment verdict without a setup are both
        // dropped as null, since there is nothing to apply. A Code verdict keeps its content only
        // when non-blank and adds the contract, place, question and the names of the test-side
        // failures. The last arm carries the environment only for Environment, so a Test verdict
        // drops any setup the model also sent.
        return side switch
        {
            UnitTestFaultSide.Test when string.IsNullOrWhiteSpace(content) => null!,
            UnitTestFaultSide.Environment when environment is null => null!,
            UnitTestFaultSide.Code => new UnitTestRepair(side, string.IsNullOrWhiteSpace(content) ? null : content, why, null)
            {
                ContractStated = string.Equals(UnitTestJson.Text(json, "contract"), "stated", StringComparison.OrdinalIgnoreCase),
                Where = UnitTestJson.Text(json, "where"),
                Question = UnitTestJson.Text(json, "question"),
                TestSideFailures = TestSideFailures(json),
                Contradictions = Contradictions(json),
            },
            _ => new UnitTestRepair(side, content, why, side == UnitTestFaultSide.Environment ? environment : null)
            {
                Contradictions = Contradictions(json),
            },
        };
    }

    /// <summary>
    /// Lists failures marked "contradicted", ignoring non-object entries; a missing or non-array
    /// "failures" gives an empty list. Each entry becomes its question, or failing back to "a
    /// contradicts b" from {"test": "a", "contradicts": "b"} when no question is given.
    /// </summary>
    private static IReadOnlyList<string> Contradictions(JsonElement json)
    {
        if (!json.TryGetProperty("failures", out var failures) || failures.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        return failures.EnumerateArray()
            .Where(failure => failure.ValueKind == JsonValueKind.Object
                && string.Equals(UnitTestJson.Text(failure, "side"), "contradicted", StringComparison.OrdinalIgnoreCase))
            .Select(failure => UnitTestJson.Text(failure, "question") ?? $"{UnitTestJson.Text(failure, "test")} contradicts {UnitTestJson.Text(failure, "contradicts")}")
            .ToList();
    }

    /// <summary>
    /// The names of the failures the model put on the test's side.
    /// </summary>
    private static IReadOnlyList<string> TestSideFailures(JsonElement json)
    {
        // Same scan as Contradictions but for side "test"; an entry without a name becomes
        // "(unnamed test)". Only the Code verdict carries this list.
        if (!json.TryGetProperty("failures", out var failures) || failures.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        return failures.EnumerateArray()
            .Where(failure => failure.ValueKind == JsonValueKind.Object
                && string.Equals(UnitTestJson.Text(failure, "side"), "test", StringComparison.OrdinalIgnoreCase))
            .Select(failure => UnitTestJson.Text(failure, "test") ?? "(unnamed test)")
            .ToList();
    }

    /// <summary>
    /// One structured call, its answer as JSON - or null when the call fails. Exhausted managed credits and a requested
    /// cancellation still propagate.
    /// </summary>
    private async Task<JsonElement?> AskAsync(
        string templateId,
        string system,
        string user,
        int maxCompletionTokens,
        ILLMProvider provider,
        CancellationToken cancellationToken)
    {
        // Everything from sending the request to parsing the reply sits inside the try, so a bad
        // payload is handled like a failed call.
        try
        {
            // One generate request with the structured profile, a JSON-object response format and
            // thinking off. It carries just two messages, the system prompt and the user message,
            // and no history.
            var response = await provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = templateId,
                Profile = LlmExecutionProfile.Structured,
                ResponseFormat = LlmResponseFormat.JsonObject,
                ThinkingLevel = ThinkingLevel.None,
                MaxCompletionTokens = maxCompletionTokens,
                Messages =
                [
                    new PromptMessage { Role = "system", Content = system },
                    new PromptMessage { Role = "user", Content = user },
                ],
            }, cancellationToken).ConfigureAwait(false);

            // A payload that is a JSON object is used as its raw text; anything else falls back to
            // the response's text content, and both go through the same parser.
            var text = response.Payload.ValueKind != JsonValueKind.Object
                ? response.TextContent
                : response.Payload.GetRawText();
            return UnitTestJson.Parse(text);
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Running out of managed credits is not a per-call failure, so it is rethrown for the
            // caller to handle.
            throw;
        }
        catch (Exception exc) when (exc is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Reached for every exception except an OperationCanceledException while this call's
            // own token is cancelled. A cancellation coming from some other token is therefore
            // logged and turned into null like any other failure.
            _logger.LogWarning(exc, "Unit test authoring call failed. template={Template}", templateId);
            return null;
        }
    }

    /// <summary>
    /// Adds each source as a "--- path" header, its content and a blank line, in list order; an
    /// empty list adds nothing.
    /// </summary>
    private static void AppendSources(StringBuilder user, IReadOnlyList<UnitSource> sources)
    {
        foreach (var file in sources)
        {
            user.AppendLine($"--- {file.Path}").AppendLine(file.Content).AppendLine();
        }
    }
}
