using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using GarneTo.Api.Core.Agent.Models;
using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent.TestGeneration;

// The test this pipeline wrote for the fix is checked like a test the developer wrote — the fix has to
// make it pass, and the dispatch has to turn out to be the agent's fault if it does not. But an own test is
// not always the yardstick, and unlike the developer's own checks, a failure in it says nothing about the
// fix until someone has decided which of the two is wrong: it **is** the other side of the product
// question, and "the agent failed to satisfy it" would be the loop's worst outcome — it reads as exactly
// the kind of guess the loop exists to stop making.

public sealed record OwnTestVerdict(
    OwnTestSide Wrong,
    string Why,
    string? CorrectedTest);

public static class OwnTestArbiter
{
    // Same path, or it is not an own-test situation.
    // Refusing on "the reported test is among the failures" alone read a *shared* failure as the arbiter's
    // business: an unrelated test that was already broken would be handed over for judgement, the arbiter
    // would decide it was not its test's fault, and the agent's only own-test failure would be "Withdrawn"
    // — the dispatch leaving saying the fix was never at issue, when it was. So the other failures are the
    // user's regression too, reported or not.
    public static bool OnlyTheOwnTestFailed(TestSummary? afterFix, string? ownTestPath)
        => afterFix is { Success: false, Failures.Count: > 0 } &&
           !string.IsNullOrWhiteSpace(ownTestPath) &&
           afterFix.Failures.All(failure => SamePath(failure.TestName, ownTestPath) || SamePath(failure.File, ownTestPath));

    /// <summary>
    /// Comparison ignores slash direction, surrounding spaces and case, so "src\A.cs" and "src/a.cs
    /// " count as the same file. An empty left side never matches.
    /// </summary>
    private static bool SamePath(string left, string right)
        => !string.IsNullOrWhiteSpace(left) &&
           string.Equals(left.Replace('\\', '/').Trim(), right.Replace('\\', '/').Trim(),
               StringComparison.OrdinalIgnoreCase);
}

public sealed class LlmOwnTestArbiter : IOwnTestArbiter
{
    private readonly ILogger<LlmOwnTestArbiter>? logger;

    const int MaxCodeCharacters = 12000;
    const int MaxTestCharacters = 12000;
    const int MaxFailureCharacters = 4000;

    const string SystemPrompt =
    """
    A fix has been applied for a problem a user reported. Before the fix, you wrote a test for it. After the
    fix, that test - and nothing else - fails. Decide which one is wrong, against what the user reported.

    "test": the code now does what the user reported, and the test expects something else - a total built on a
    rule nobody stated, a value it forgot the same action also changes, a setup that is not the user's case.
    Give the whole corrected test file in "correctedTest": same file, same framework, asserting what the user
    reported, and still failing on the code as it was before the fix.

    "code": the code still does not do what the user reported. Say what is still wrong in "why".

    Reply with JSON only: {"wrong": "test"|"code", "why": "one sentence", "correctedTest": "whole file, only when wrong is test"}
    """;

    /// <summary>
    /// The logger is optional; without one, failed arbitration is silent and still returns null.
    /// </summary>
    public LlmOwnTestArbiter(ILogger<LlmOwnTestArbiter>? logger = null)
    {
        this.logger = logger;
    }

    public async Task<OwnTestVerdict?> ArbitrateAsync(
        string report,
        string patchedCode,
        ScenarioTest test,
        string failure,
        ILLMProvider provider,
        CancellationToken cancellationToken)
    {
        try
        {
            var response = await provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "judge.own-test.side.v1",
                Profile = LlmExecutionProfile.Structured,
                ResponseFormat = LlmResponseFormat.JsonObject,
                ThinkingLevel = ThinkingLevel.High,
                MaxCompletionTokens = 16000,
                Messages =
                [
                    new PromptMessage { Role = "system", Content = SystemPrompt },
                    new PromptMessage
                    {
                        Role = "user",
                        Content = BuildUserMessage(report, patchedCode, test, failure),
                    },
                ],
            }, cancellationToken).ConfigureAwait(false);

            // A provider may return the JSON as a parsed payload or only as text; the parsed
            // object wins when both are present.
            var jsonText = response.Payload.ValueKind is JsonValueKind.Object
                ? response.Payload.GetRawText()
                : response.TextContent;
            if (string.IsNullOrWhiteSpace(jsonText))
            {
                return null;
            }

            // Malformed JSON throws here and ends in the catch below, returning null like an empty
            // reply.
            using var document = JsonDocument.Parse(jsonText);
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
            {
                return null;
            }

            // The side is trimmed and lower-cased, so " Test " and "CODE" still match; any other
            // value, or a non-string, falls through to Unknown.
            var wrong = root.TryGetProperty("wrong", out var wrongProperty) &&
                        wrongProperty.ValueKind == JsonValueKind.String
                ? wrongProperty.GetString()?.Trim().ToLowerInvariant()
                : null;
            var why = root.TryGetProperty("why", out var whyProperty) &&
                      whyProperty.ValueKind == JsonValueKind.String
                ? whyProperty.GetString()?.Trim() ?? string.Empty
                : string.Empty;
            // An empty or whitespace corrected test is read here but rejected by the switch, which
            // turns a "test" answer without a file into Unknown.
            var correctedTest = root.TryGetProperty("correctedTest", out var correctedProperty) &&
                                correctedProperty.ValueKind == JsonValueKind.String
                ? correctedProperty.GetString()
                : null;

            return wrong switch
            {
                // A corrected test with nothing to put in it leaves the caller nothing to accept, so such an
                // answer counts as undecided rather than as a verdict against the test.
                "test" when !string.IsNullOrWhiteSpace(correctedTest) => new OwnTestVerdict(
                    OwnTestSide.Test, why, correctedTest),
                "code" => new OwnTestVerdict(OwnTestSide.Code, why, null),
                _ => new OwnTestVerdict(OwnTestSide.Unknown, why, null),
            };
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Every failure except cancellation becomes null, a non-verdict the caller has to
            // handle; cancellation still propagates so a cancelled run stops.
            logger?.LogWarning(error, "Could not decide whether the agent's own test or the code is wrong.");
            return null;
        }
    }

    internal static string BuildUserMessage(string report, string patchedCode, ScenarioTest test, string failure)
    {
        // Cuts at a character count with no marker, so the model sees a truncated file without
        // being told; 12000 characters of a 15000-character file means 3000 are silently gone.
        static string Cap(string value, int max)
            => value.Length <= max
                ? value
                : value[..max];

        return
            $"What the user reported:\n{report}\n\n" +
            $"The code after the fix, as it is on disk now:\n{Cap(patchedCode, MaxCodeCharacters)}\n\n" +
            $"Your test ({test.RelativePath}):\n```\n{Cap(test.Content, MaxTestCharacters)}\n```\n\n" +
            $"How it fails now:\n```\n{(failure.Length <= MaxFailureCharacters ? failure : failure[^MaxFailureCharacters..])}\n```";
    }
}

// Only when the failing test is the one the pipeline wrote - the pipeline is exactly the component that
// turned the reported condition into that test, so it is exactly the one that knows the two are the same
// thing. A developer's own check failing after an applied fix proves nothing: positional and other filters
// select whole files, and a file that already failed for its own reason says nothing about this fix.
public static class OwnTestLeftFailing
{
    // The test failed its own fixture before the fix and still fails after it, so the dispatch leaves the
    // test on disk as the reproduction it reports - but the loop would re-detect it on the next turn. This
    // removes it, so "can't be driven by a test" holds for the next turn exactly as it holds for this one.
    // Only a non-pre-existing test - generating a test for it is what the loop does - and only while that
    // same test is among the failures: if the agent's own edits removed it, there is nothing left to undo.
    public static string? RemoveIfStillFailing(string? workspaceRoot, ScenarioTest? ownTest, TestSummary? afterFix)
    {
        // Only a generated test that appears among the failures is deleted; with no workspace root
        // or a passing run there is nothing to remove.
        if (ownTest is null ||
            ownTest.PreExisting ||
            afterFix is not { Success: false } ||
            string.IsNullOrWhiteSpace(workspaceRoot) ||
            !afterFix.Failures.Any(failure =>
                SamePath(failure.TestName, ownTest.RelativePath) || SamePath(failure.File, ownTest.RelativePath)))
        {
            return null;
        }

        try
        {
            var root = Path.GetFullPath(workspaceRoot);
            var absolute = Path.GetFullPath(Path.Combine(root, ownTest.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
            // A relative path with ".." or a rooted path resolves outside the workspace; requiring
            // the root plus a separator as prefix also rejects a sibling such as "/work2" when the
            // root is "/work". The check ignores case.
            if (!absolute.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(absolute))
            {
                return null;
            }

            File.Delete(absolute);
            // The returned path always uses forward slashes, so it compares with TestAdded and
            // failure paths under SamePath.
            return ownTest.RelativePath.Replace('\\', '/');
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A file that cannot be deleted leaves the test in place and reports nothing removed,
            // rather than failing the dispatch.
            return null;
        }
    }

    // Whether a fix that left the scenario's own test failing is one to undo. When the code is judged to be
    // the wrong side, the fix has not removed the defect. When the own test is judged wrong instead, the fix
    // is only undone if something other than that test fails too - so the whole of the failure list is what
    // decides, not its first entry.
    public static bool ShouldUndo(TestSummary? afterFix, string? ownTestPath, OwnTestSide? verdict)
        => verdict == OwnTestSide.Code ||
           afterFix is { Success: false } &&
           afterFix.Failures.Any(failure =>
               !SamePath(failure.TestName, ownTestPath) && !SamePath(failure.File, ownTestPath));

    // Rewrites the dispatch's answer once a fix already on disk has to bow out: when the change was
    // restored the fix does not stand (`applied` off, `changeUndone` on), the removed test is no longer
    // reported as added, and the own test's failure is recorded among the checks.
    public static void Withdraw(
        AgentResponse response,
        string removedPath,
        IReadOnlyList<string>? restored = null,
        IReadOnlyList<string>? leftAlone = null,
        string? whyKept = null,
        IReadOnlyList<UnappliedChange>? undoneChanges = null)
    {
        // The work was done and nothing was offered: leave it looking ended, the way it went.
        response.IncompleteWork = null;
        // Both incomplete-work fields are cleared together so the response does not read as work
        // still to resume.
        response.IncompleteWorkObjective = null;

        // With no outcome yet, one is started as applied, so a fix already on disk is assumed
        // unless undone below.
        var outcome = response.Outcome ?? new AgentRunOutcome { Applied = true };
        // Only a non-empty restored list counts as undone; an empty list leaves Applied as it was.
        var undone = restored is { Count: > 0 };
        response.Outcome = outcome with
        {
            Applied = outcome.Applied && !undone,
            TestAdded = SamePath(outcome.TestAdded, removedPath) ? null : outcome.TestAdded,
            ChangeUndone = undone,
            LeftAlone = leftAlone ?? [],
            // The agent's edits are not in the worktree anymore, so none of the fix's changes ended up
            // there either - the list is what `changeUndone` says, no more and no less.
            UnappliedChanges = undone ? undoneChanges ?? [] : outcome.UnappliedChanges,
            Checks = [.. outcome.Checks, new AgentOutcomeCheck { Kind = "ownTest", Result = "failed", Subject = removedPath }],
        };

        // The reason is added to the end of the message the user reads.
        if (!string.IsNullOrWhiteSpace(whyKept))
        {
            var sentence = whyKept.Trim();
            // The reason goes after a blank line, or stands alone when there was no message.
            response.Message = string.IsNullOrWhiteSpace(response.Message)
                ? sentence
                : response.Message + "\n\n" + sentence;
            // All three message fields carry the same text after appending, so no reader sees the
            // answer without the reason.
            response.UserVisibleMessage = response.Message;
            response.Content = response.Message;
        }
    }

    /// <summary>
    /// Paths come back relative to the workspace with forward slashes, matching the form used for
    /// removedPath.
    /// </summary>
    public static IReadOnlyList<string> Relative(string workspaceRoot, IEnumerable<string> paths)
        => paths.Select(path => Path.GetRelativePath(workspaceRoot, path).Replace('\\', '/')).ToArray();

    /// <summary>
    /// Unlike the arbiter's SamePath, a missing right side is allowed here and simply never
    /// matches, since ownTestPath may be null.
    /// </summary>
    private static bool SamePath(string? left, string? right)
        => !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) &&
           string.Equals(left.Replace('\\', '/').Trim(), right.Replace('\\', '/').Trim(),
               StringComparison.OrdinalIgnoreCase);
}
