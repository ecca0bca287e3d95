/*
 * Asks an LLM provider for a JSON verdict on why a test run failed, in two separate forms that
 * share only the logger, the output-length limit and the request settings. The reported-reason
 * overload builds a user message from the report, the head of the test and the tail of the run
 * output, then hands the reply to Parse and ReadNeighbours. It returns null for any unusable
 * answer. The independence overload sends a claim, a criterion and the code parts, and reads back
 * one of three dispositions, falling back to "judge_unavailable". In both forms cancellation
 * propagates, while any other exception is logged and swallowed.
 */
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// The shipped <see cref="IRedFailureJudge"/>: asks the model whether the test the agent
/// wrote failed because of the behaviour the user reported (its assertion about it fired) or because of something
/// else - a broken setup step, missing data, a timeout. No provider, a failed call or a
/// refused answer all return null, which stands as red.
/// </summary>
public sealed class LlmRedFailureJudge : IRedFailureJudge
{
    /// <summary>Enough of the test to say where it asserts and when.</summary>
    private const int MaxTestCharacters = 12_000;

    /// <summary>The tail of the run output, which is where the assertions and tracebacks are.</summary>
    private const int MaxOutputCharacters = 4_000;

    /// <summary>
    /// Parse and ReadNeighbours read exactly the field names and values this prompt asks for
    /// ("why", "failedAt", "otherFailingTests" with "test"/"shows"/"userSaysItWorks",
    /// "failsForTheReportedReason"), so renaming a field here means changing the readers too.
    /// </summary>
    private const string SystemPrompt = """
You judge one thing: why a test failed. It was written before any fix, to fail because of a problem a user
reported, so that the fix can be shown to work.

"failsForTheReportedReason" is true only when the run output shows the test's assertion about the reported
behaviour failing - the code did the wrong thing the user described. It is false when the test fails for any
other reason: an exception or error in its own setup or before the reported action completes, data it saved
not being found, a missing service or configuration, a timeout, or an assertion about something the user did
not report.

The file may also hold tests for existing scenarios next to the reported one; those are meant to PASS now.
The verdict is about the reported scenario's test alone. List every OTHER test in the file that failed in
"otherFailingTests", each with what its failure shows the code doing wrong - for example "a completed order
is still listed on the pending production report". A neighbouring test that runs through the code the user
reports as wrong, for a case the user did not describe, may be recording the bug itself:
passing today is not evidence that its expectation is right - say so in "why" when you see one.

"failedAt" says WHERE the reported scenario's test failed: "setup" (arranging data, building the code under test),
"beforeTheAction" (an assertion or error before the action the user reported - for example checking the record
right after creating it, when the user reported what happens on edit), or "afterTheAction" (an assertion about the
effect of the reported action). Only "afterTheAction" can show the reported problem.

For each other failing test, "userSaysItWorks" is true when the case it asserts is one the user says works today
(for "editing loses Created by; newly created records show it correctly", a test that creating a record stamps
Created by). Such a test failing on today's code means the test's own setup does not match how the app works -
not a separate problem.

Work it out before you decide: write "why" first, then "failedAt", then the other failing tests, and give the
verdict LAST - it must agree with what you wrote in "why".

Reply with JSON only, in this order: {"why": "one sentence", "failedAt": "setup|beforeTheAction|afterTheAction",
 "otherFailingTests": [{"test": "the test's name", "shows": "what its failure shows going wrong", "userSaysItWorks": true|false}],
 "failsForTheReportedReason": true|false}
""";

    /// <summary>
    /// May be null, because the constructor parameter is optional; every use goes through ?. so a
    /// missing logger only drops the warning.
    /// </summary>
    private readonly ILogger<LlmRedFailureJudge> logger;

    public LlmRedFailureJudge(ILogger<LlmRedFailureJudge> logger = null)
    {
        this.logger = logger;
    }

    /// <summary>
    /// The test must not be null, since its Content is read before the try block. Cancellation from
    /// the provider call is rethrown rather than turned into null.
    /// </summary>
    public async Task<RedFailureVerdict> JudgeAsync(
        string report,
        ScenarioTest test,
        string runOutput,
        ILLMProvider provider,
        CancellationToken cancellationToken)
    {
        // An empty test or empty run output gives the model nothing to judge, so no request is
        // made at all.
        if (string.IsNullOrWhiteSpace(test.Content) || string.IsNullOrWhiteSpace(runOutput))
        {
            return null;
        }

        try
        {
            var response = await provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "judge.red-test.reason.v1",
                Profile = LlmExecutionProfile.Structured,
                ResponseFormat = LlmResponseFormat.JsonObject,
                ThinkingLevel = ThinkingLevel.None,
                MaxCompletionTokens = 1000,
                Messages =
                [
                    new PromptMessage
                    {
                        Role = "system",
                        Content = SystemPrompt,
                    },
                    new PromptMessage
                    {
                        Role = "user",
                        Content = BuildUserMessage(report, test, runOutput),
                    },
                ],
            }, cancellationToken).ConfigureAwait(false);
            // A reply parsed into an object Payload is preferred. A Payload that is not an object,
            // including an unset JsonElement whose kind is Undefined, falls back to the raw text.
            var json = response.Payload.ValueKind == System.Text.Json.JsonValueKind.Object
                ? response.Payload.GetRawText()
                : response.TextContent;
            // Parse runs inside the try, so malformed JSON throws a JsonException that the catch
            // below turns into a logged null.
            return string.IsNullOrWhiteSpace(json) ? null : Parse(json);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger?.LogWarning(exception, "Could not judge why the test failed; it stands as red.");
            return null;
        }
    }

    private const string IndependencePrompt = """
You judge one thing: whether a regression test fails on the original code independently. It was written
from a probe that showed a claim about the code, and it must show the same claim by its own procedure.

The criterion is named in the input. For "distinct_procedure_and_outcome" the test qualifies only when it
drives the code under test itself (not a copy of it, and not a guessed value) and its failure in the run
output is the distinguishing assertion firing on the outcome the claim names.

"disposition" is "valid_independent_red" when it qualifies, "not_independent" when it fails without
exercising the code under test by its own procedure, and "wrong_reason" when it fails for anything else
(setup, a missing module, a syntax error, another assertion).

Write "why" first, then give the disposition. Reply with JSON only: {"why": "one sentence", "disposition": "..."}
""";

    /// <summary>
    /// The only values accepted from the model; anything else, including "judge_unavailable" itself
    /// or a missing value, maps to the unavailable verdict.
    /// </summary>
    private static readonly string[] Dispositions = ["valid_independent_red", "not_independent", "wrong_reason"];

    /// <summary>
    /// No provider, no run output, a failed call or an answer outside the three dispositions gives
    /// "judge_unavailable", which promotes nothing.
    /// </summary>
    public async Task<RedFailureVerdict> JudgeAsync(RedFailureJudgeInput input, CancellationToken cancellationToken)
    {
        // Built up front so that every early exit and the catch return the same object, with
        // ForTheReportedReason false.
        var unavailable = new RedFailureVerdict(false, "The test could not be judged.") { Disposition = "judge_unavailable" };
        if (input.Provider is null || string.IsNullOrWhiteSpace(input.RunOutput)) return unavailable;
        // Keeps the end of the output, not the start. For example, 10,000 characters keeps
        // characters 6,000 to 9,999.
        var output = input.RunOutput.Length > MaxOutputCharacters ? input.RunOutput[^MaxOutputCharacters..] : input.RunOutput;
        // Each sent part is labelled with its kind, path and a one-based number. A part whose Part
        // is 0 appears as "part 1", and parts are separated by blank lines.
        var code = string.Join("\n\n", input.SentCode.Select(part => $"{part.Kind} ({part.Path}, part {part.Part + 1}):\n```\n{part.Text}\n```"));
        try
        {
            // Unlike the first overload, a null provider was already rejected above, so it never
            // reaches this call.
            var response = await input.Provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "judge.red-test.independence.v1",
                Profile = LlmExecutionProfile.Structured,
                ResponseFormat = LlmResponseFormat.JsonObject,
                ThinkingLevel = ThinkingLevel.None,
                MaxCompletionTokens = 600,
                Messages =
                [
                    new PromptMessage { Role = "system", Content = IndependencePrompt },
                    new PromptMessage
                    {
                        Role = "user",
                        Content = $"Claim:\n{input.Claim}\n\nDistinguishing assertion:\n{input.DistinguishingAssertion}\n\n" +
                            $"Criterion: {input.Criterion}\n\n{code}\n\nWhat the test run printed on the original code:\n```\n{output}\n```",
                    },
                ],
            }, cancellationToken).ConfigureAwait(false);
            var json = response.Payload.ValueKind == System.Text.Json.JsonValueKind.Object
                ? response.Payload.GetRawText()
                : response.TextContent;
            // An empty reply counts as unavailable, not as a failure that gets logged.
            if (string.IsNullOrWhiteSpace(json)) return unavailable;
            // A JsonException from malformed text is caught below and also yields the unavailable
            // verdict.
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            // A root that is not an object, or a disposition that is not a string, leaves
            // disposition null, which the check on the next line rejects.
            var disposition = root.ValueKind == System.Text.Json.JsonValueKind.Object && root.TryGetProperty("disposition", out var value) &&
                value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() : null;
            if (!Dispositions.Contains(disposition)) return unavailable;
            // A missing or non-string "why" becomes an empty string, so the verdict's reason is
            // never null.
            var why = root.TryGetProperty("why", out var text) && text.ValueKind == System.Text.Json.JsonValueKind.String ? text.GetString() ?? "" : "";
            // Only "valid_independent_red" sets ForTheReportedReason to true; the other two
            // dispositions keep it false but still carry their name.
            return new RedFailureVerdict(disposition == "valid_independent_red", why.Trim()) { Disposition = disposition };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger?.LogWarning(exception, "Could not judge whether the promoted test fails independently.");
            return unavailable;
        }
    }

    /// <summary>
    /// Gives internal callers read access to the reported-reason prompt without making the constant
    /// itself visible.
    /// </summary>
    internal static string SystemPromptForTest => SystemPrompt;

    /// <summary>
    /// "failsForTheReportedReason" must be a real boolean - a missing or non-boolean value is an unusable
    /// answer, not a false one, and stands as red rather than deciding anything.
    /// </summary>
    internal static RedFailureVerdict Parse(string json)
    {
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var root = document.RootElement;
        // Only a JSON true or false is accepted. A string such as "true", a number or a missing
        // field all return null, so they are never read as false.
        if (
            root.ValueKind != System.Text.Json.JsonValueKind.Object
            || !root.TryGetProperty("failsForTheReportedReason", out var flag)
            || flag.ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))
        {
            // This null is the same "stands as red" result that JudgeAsync gives for a failed
            // call.
            return null;
        }

        var why = root.TryGetProperty("why", out var text) && text.ValueKind == System.Text.Json.JsonValueKind.String
            ? text.GetString() ?? string.Empty
            : string.Empty;
        // Matching is exact and case-sensitive: "Setup" or any other label becomes null rather
        // than a guessed stage.
        var failedAt = root.TryGetProperty("failedAt", out var at) && at.ValueKind == System.Text.Json.JsonValueKind.String
            ? at.GetString() switch
            {
                "setup" => "setup",
                "beforeTheAction" => "beforeTheAction",
                "afterTheAction" => "afterTheAction",
                _ => null,
            }
            : null;
        // root is known to be an object here, so ReadNeighbours can call TryGetProperty on it
        // directly.
        return new RedFailureVerdict(flag.GetBoolean(), why.Trim(), ReadNeighbours(root), failedAt);
    }

    private static IReadOnlyList<NeighbourFailure> ReadNeighbours(System.Text.Json.JsonElement root)
    {
        // A missing list, or one that is not an array, means no neighbours rather than an unusable
        // answer.
        if (!root.TryGetProperty("otherFailingTests", out var neighbours)
            || neighbours.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return [];
        }

        var failures = new List<NeighbourFailure>();
        foreach (var item in neighbours.EnumerateArray())
        {
            // Entries that are not objects, or that lack a non-blank string "test" name, are
            // skipped; the remaining entries are still kept.
            if (item.ValueKind != System.Text.Json.JsonValueKind.Object
                || !item.TryGetProperty("test", out var name)
                || name.ValueKind != System.Text.Json.JsonValueKind.String
                || string.IsNullOrWhiteSpace(name.GetString()))
            {
                continue;
            }

            // A missing or non-string "shows" keeps the entry, with an empty description.
            var shows = item.TryGetProperty("shows", out var text) && text.ValueKind == System.Text.Json.JsonValueKind.String
                ? text.GetString() ?? string.Empty
                : string.Empty;
            // Only a literal JSON true counts. A missing value, false, or the string "true" all
            // give false.
            var works = item.TryGetProperty("userSaysItWorks", out var says) && says.ValueKind == System.Text.Json.JsonValueKind.True;
            // Both the name and the description are trimmed, so surrounding whitespace from the
            // model does not change the recorded test name.
            failures.Add(new NeighbourFailure(name.GetString().Trim(), shows.Trim(), works));
        }

        return failures;
    }

    internal static string BuildUserMessage(string report, ScenarioTest test, string runOutput)
    {
        // The test keeps its beginning. A 15,000-character file sends its first 12,000 characters,
        // which is opposite to the run output, where only the tail is kept.
        var content = test.Content.Length > MaxTestCharacters ? test.Content[..MaxTestCharacters] : test.Content;
        var output = runOutput.Length > MaxOutputCharacters ? runOutput[^MaxOutputCharacters..] : runOutput;
        // The paths and sections are wrapped in fenced blocks so the report, the test and the
        // output stay apart in the prompt. The report goes in untruncated.
        return $"What the user reported:\n{report}\n\nThe test ({test.RelativePath}):\n```\n{content}\n```\n\nWhat the test run printed:\n```\n{output}\n```";
    }
}
