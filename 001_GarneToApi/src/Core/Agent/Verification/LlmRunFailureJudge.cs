using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// Whether a change caused an application to fail when it was started.
///
/// <see cref="RunFailure"/> re-reads a build log that was already downgraded once - "the blanket build
/// failure protocol covers the dev server" - so a tsx EADDRINUSE, a missing module or an ENOENT come back
/// phrased as "the build failed after the patch", with the change on top of the list of suspects.
///
/// Telling the two apart from the text alone is not reliable: "Error: listen EADDRINUSE: address already
/// in use" is not something the diff said anything about, yet the same lines are what every real code
/// regression looks like once the tool wrapped them. This is the same call <see cref="GateFailureJudge"/>
/// makes for a gate, pointed at the start-up log instead.
/// </summary>
public sealed class LlmRunFailureJudge : IRunFailureJudge
{
    /// <summary>Matches the judge the compile gate uses: the same provider, and the same onset for a reasoning model - see the note there.</summary>
    private const int MaxDiffCharacters = 8000;

    /// <summary>
    /// Optional, so the judge can be built without a logger; warnings are then dropped.
    /// </summary>
    private ILogger<LlmRunFailureJudge>? _logger;

    public LlmRunFailureJudge(ILogger<LlmRunFailureJudge>? logger = null) => _logger = logger;

    // Stderr carries the reason a dev server stopped - the "what" says nothing about why.
    private const int MaxFailureCharacters = 4000;

    private const string SystemPrompt =
"""
A change was made to an app, it builds, and then the app was started to check it runs. Starting it failed.
Decide one thing: did THE CHANGE cause this failure?

"causedByTheChange" is false when the failure comes from the environment the app was started in and would
happen with or without the change - a database, cache, queue or other service it needs is not reachable,
a connection string, credential, certificate or environment variable is missing, a port is taken. It is
true when the failing code path, or what it reads or writes, is something the change touched.

Reply with JSON only: {"causedByTheChange": true|false, "why": "one sentence naming what failed"}
""";

    public async Task<RunFailureVerdict?> JudgeAsync(
        string report,
        string diff,
        string failure,
        ILLMProvider provider,
        CancellationToken cancellationToken)
    {
        // With no failure text there is nothing to judge, so the caller gets no verdict rather
        // than a guess.
        if (string.IsNullOrWhiteSpace(failure))
        {
            return null;
        }

        try
        {
            // A low token ceiling and no thinking keep this a short structured answer; the reply
            // must fit in the one-sentence JSON the prompt asks for.
            var response = await provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "judge.run-failure.cause.v1",
                Profile = LlmExecutionProfile.Structured,
                ResponseFormat = LlmResponseFormat.JsonObject,
                ThinkingLevel = ThinkingLevel.None,
                MaxCompletionTokens = 300,
                Messages =
                [
                    new PromptMessage { Role = "system", Content = SystemPrompt },
                    new PromptMessage { Role = "user", Content = BuildUserMessage(report, diff, failure) }
                ]
            }, cancellationToken).ConfigureAwait(false);

            // Providers that return parsed JSON put it in the payload; otherwise the raw text is
            // parsed.
            var structured = response.Payload.ValueKind == JsonValueKind.Object
                ? response.Payload.GetRawText()
                : response.TextContent;

            if (string.IsNullOrWhiteSpace(structured))
            {
                return null;
            }

            using var document = JsonDocument.Parse(structured);
            var root = document.RootElement;
            // A missing or non-boolean flag yields null, never a default, so an unclear reply
            // cannot wrongly clear or blame the change.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("causedByTheChange", out var caused)
                || caused.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return null;
            }

            // A missing or non-string "why" becomes an empty string; the verdict still stands.
            var why = root.TryGetProperty("why", out var reason) && reason.ValueKind == JsonValueKind.String
                ? reason.GetString()?.Trim() ?? string.Empty
                : string.Empty;

            return new RunFailureVerdict(caused.GetBoolean(), why);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger?.LogWarning(exception, "Could not judge whether the change caused the start-up failure; reported as before.");
            return null;
        }
    }

    internal static string BuildUserMessage(string report, string diff, string failure)
    {
        // The diff keeps its head, where file names and first hunks are, cut at 8,000 characters.
        var clippedDiff = diff.Length <= MaxDiffCharacters ? diff : diff[..MaxDiffCharacters];
        // The failure keeps its tail: the last 4,000 characters, where the final error of a
        // crashed start sits.
        var clippedFailure = failure.Length <= MaxFailureCharacters ? failure : failure[^MaxFailureCharacters..];
        return
$"""
What the user asked for:
{report}

The change:
```
{clippedDiff}
```

How starting the app failed:
```
{clippedFailure}
```
""";
    }
}
