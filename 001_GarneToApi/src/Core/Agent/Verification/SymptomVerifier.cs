/*
 * Asks a language model whether a unified diff can change a reported problem, and turns its JSON
 * answer into a SymptomCheck. CheckAsync caps the diff, appends any structural findings, sends one
 * system and one user message, and hands the reply text to Parse. Parse uses ExtractJson to take
 * the outermost braces, then maps the verdict string to a SymptomVerdict. Any failure becomes an
 * Inconclusive result, except ManagedCreditsExhaustedException, which reaches the caller. The two
 * fields are set once in the constructor and only read afterwards.
 */
using System.Text.Json;

using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// Asks a model whether a change can plausibly affect the problem it was meant to solve.
/// </summary>
public sealed class SymptomVerifier : ISymptomVerifier
{
    /// <summary>
    /// A new provider is created from this factory on every CheckAsync call; none is kept between
    /// calls.
    /// </summary>
    private readonly ILLMProviderFactory providerFactory;
    private readonly ILogger<SymptomVerifier> logger;

    public SymptomVerifier(ILLMProviderFactory providerFactory, ILogger<SymptomVerifier> logger)
    {
        this.providerFactory = providerFactory;
        this.logger = logger;
    }

    // The result of running the model, or Inconclusive when the model could not be reached
    // or returned something unreadable. Running out of managed credits is passed on to the caller.
    public async Task<SymptomCheck> CheckAsync(
        string symptom,
        string diff,
        CancellationToken cancellationToken,
        IReadOnlyList<string> structuralFindings = null)
    {
        // A blank symptom or diff gives an Inconclusive result without calling the model.
        if (string.IsNullOrWhiteSpace(symptom) || string.IsNullOrWhiteSpace(diff))
        {
            return SymptomCheck.Inconclusive("Nothing to compare.");
        }

        // The comparison is strictly greater, so a 12000-character diff is sent whole. A
        // 15000-character diff sends its first 12000 characters plus a marker line, and the flag
        // drives the note added to the verdict below.
        var wasTruncated = diff.Length > MaxDiffCharacters;
        var boundedDiff = wasTruncated
            ? diff[..MaxDiffCharacters] + "\n… (diff truncated)"
            : diff;

        try
        {
            // Created inside the try, so a failure to create the provider also ends as
            // Inconclusive, unless it is ManagedCreditsExhaustedException.
            var provider = providerFactory.Create(false);
            // The user message joins the problem, the capped diff and the findings section in that
            // order. The findings section is an empty string when there are no usable findings, so
            // the message then ends with the diff.
            var response = await provider.ExecuteAsync(
                new LlmExecutionRequest
                {
                    TaskType = TaskType.Modify,
                    PromptType = PromptType.ExecutionPrompt,
                    TemplateId = "verify.symptom.v1",
                    Profile = LlmExecutionProfile.Structured,
                    ResponseFormat = LlmResponseFormat.JsonObject,
                    ThinkingLevel = ThinkingLevel.None,
                    MaxCompletionTokens = 600,
                    Messages =
                    [
                        new PromptMessage { Role = "system", Content = SystemPrompt },
                        new PromptMessage
                        {
                            Role = "user",
                            Content =
                                "REPORTED PROBLEM:\n" + symptom + "\n\n" +
                                "APPLIED CHANGE (unified diff):\n" + boundedDiff +
                                BuildFindingsSection(structuralFindings)
                        }
                    ]
                },
                cancellationToken).ConfigureAwait(false);

            // A JSON object payload is used as raw JSON text. Otherwise the plain text content is
            // parsed, which may contain prose or a fence around the object.
            var raw = response.Payload.ValueKind == JsonValueKind.Object
                ? response.Payload.GetRawText()
                : response.TextContent;

            var check = Parse(raw);

            // The model only ever saw part of this diff, so a verdict that it alters behaviour
            // covers only the part that was reviewed.
            return wasTruncated && check.Verdict == SymptomVerdict.AltersBehaviour
                ? check with { Explanation = check.Explanation.TrimEnd('.') + ". Note: the change was too large to review in full, so this covers only part of it." }
                : check;
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Placed before the general catch so this exception leaves the method instead of
            // becoming Inconclusive.
            throw;
        }
        catch (Exception exception)
        {
            // Every other exception ends here, including OperationCanceledException from the
            // token. It also catches InvalidOperationException thrown by Parse when a JSON value
            // has an unexpected kind.
            logger.LogWarning(exception, "Symptom verification could not run.");
            return SymptomCheck.Inconclusive("The behaviour check could not run.");
        }
    }

    // Longest part of a diff that is sent to the model; the rest is cut off.
    private const int MaxDiffCharacters = 12000;

    // Facts established by actually looking at the project, handed to the model as evidence.
    //
    // The diff shows only what CHANGED, so a change that is complete for a case the project
    // already half-handles looks exactly as incomplete as one that genuinely forgot everything.
    // The findings say where that ends.
    private static string BuildFindingsSection(IReadOnlyList<string> findings)
    {
        // A null list stays null through the null-conditional, and blank entries are dropped. For
        // example, ["a", " ", "b"] becomes the lines "- a" and "- b".
        var cleaned = findings?.Where(finding => !string.IsNullOrWhiteSpace(finding)).ToArray();
        if (cleaned is null || cleaned.Length == 0)
        {
            return string.Empty;
        }

        // The two leading newlines separate this section from the diff. The closing text points
        // the model at next_objective, the field Parse reads only for the incomplete verdict.
        return "\n\nREAD OUT OF THE CODE (established by inspecting the project, not opinions — treat as true):\n"
            + string.Join("\n", cleaned.Select(finding => "- " + finding))
            + "\n\nThese are places the change was expected to reach and did not. The diff alone cannot show them, which is why they are given to you. Weigh them as first-hand evidence about whether the requested behaviour is actually reachable, and if they mean the work is unfinished, say so and name in next_objective exactly what remains.";
    }

    /// <summary>
    /// Turns the model's reply text into a verdict. A blank reply or unparseable JSON gives an
    /// Inconclusive result with a fixed message.
    /// </summary>
    private static SymptomCheck Parse(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return SymptomCheck.Inconclusive("The behaviour check returned nothing.");
        }

        try
        {
            // The document is disposed at the end of the try. If the root is not an object, or a
            // property below is not a string or null, JsonElement throws
            // InvalidOperationException. That exception is not caught here and reaches
            // CheckAsync's general catch.
            using var document = JsonDocument.Parse(ExtractJson(content));
            var root = document.RootElement;

            // A missing or JSON-null explanation becomes an empty string, so the switch below can
            // test it with IsNullOrWhiteSpace.
            var explanation = root.TryGetProperty("explanation", out var explanationValue)
                ? explanationValue.GetString() ?? string.Empty
                : string.Empty;

            // The value is trimmed and lowercased first, so " Incomplete " matches "incomplete". A
            // missing or null verdict falls to the default arm.
            var verdict = root.TryGetProperty("verdict", out var verdictValue)
                ? verdictValue.GetString()?.Trim().ToLowerInvariant()
                : null;

            // Read the model's own description of what is missing. next_objective is what the
            // agent acts on, and only incomplete verdicts may carry it.
            var nextObjective = root.TryGetProperty("next_objective", out var objectiveValue)
                ? objectiveValue.GetString()?.Trim()
                : null;

            // "unclear", an unknown string or a missing verdict all give Inconclusive, keeping the
            // model's explanation when it is not blank. NextObjective is set only for
            // "incomplete", and a blank value becomes null. Any next_objective sent with another
            // verdict is dropped.
            return verdict switch
            {
                "alters_behaviour" => new SymptomCheck(SymptomVerdict.AltersBehaviour, explanation),
                "no_observable_effect" => new SymptomCheck(SymptomVerdict.NoObservableEffect, explanation),
                "incomplete" => new SymptomCheck(SymptomVerdict.Incomplete, explanation)
                {
                    NextObjective = string.IsNullOrWhiteSpace(nextObjective) ? null : nextObjective
                },
                _ => string.IsNullOrWhiteSpace(explanation)
                    ? SymptomCheck.Inconclusive("The behaviour check was inconclusive.")
                    : SymptomCheck.Inconclusive(explanation)
            };
        }
        catch (JsonException)
        {
            // Only JsonException is caught here; the InvalidOperationException cases noted above
            // are left to CheckAsync.
            return SymptomCheck.Inconclusive("The behaviour check returned an unreadable answer.");
        }
    }

    // Models occasionally wrap the object in a markdown fence or a sentence despite being asked
    // not to. Take the outermost object.
    private static string ExtractJson(string content)
    {
        // For "```json\n{...}\n```" this takes the text from the first '{' through the last '}'.
        var start = content.IndexOf('{');
        var end = content.LastIndexOf('}');
        // When there is no '{', or the last '}' comes before the first '{', the content is
        // returned unchanged. JsonDocument.Parse then usually throws, which gives the
        // unreadable-answer result.
        return start >= 0 && end > start ? content[start..(end + 1)] : content;
    }

    /// <summary>
    /// The property names and verdict strings in the reply format here must match the ones Parse
    /// reads. Changing one without the other sends every answer to Inconclusive or drops the
    /// explanation and next_objective.
    /// </summary>
    private const string SystemPrompt = """
        You are checking whether a code change can affect a reported problem. You are NOT judging whether the
        fix is elegant, complete, or the one you would have written.

        Answer one question: if this change were deployed, could the reported behaviour differ from before?

        Trace it concretely:
        - Which value or branch does the change alter?
        - Is that value reachable, and is the branch enterable, given the code AROUND the change that was NOT
          modified? A new branch whose condition depends on an unchanged, always-false expression is dead code.
        - Does the altered value reach the surface the user described?

        Then answer a second question, because relevance is not completeness: if the request asked for
        something to be ADDED, does this change actually implement it end to end, or does it only declare it?

        A new option in a type, enum or list; a route with no handler; a config key nothing reads; a menu
        entry with no action behind it — these DECLARE a feature without implementing it. The code compiles
        and the feature does not exist.

        But a diff shows only what CHANGED, never what the project already contains. A change that wires up
        code which already exists is COMPLETE, and its diff will not contain that code — it has no reason to.
        Never conclude a symbol is missing because it is absent from the diff; a symbol is missing only when
        nothing you were given says it exists. Where declarations from the changed files are listed below,
        they are the project as it stands after the change: a name in that list EXISTS, and using it is not
        an omission. "It calls X and X is not defined in this diff" is not a finding.

        Reply with JSON only:
        {"verdict":"alters_behaviour"|"no_observable_effect"|"incomplete"|"unclear","explanation":"one sentence, concrete","next_objective":"only when the verdict is incomplete: the instruction that would finish it"}

        "next_objective" is read by the agent itself, which will act on it without a person in between. Write
        it as a direct instruction naming the specific missing work you found — the logic to compute, the
        wiring to add, the surface to reach — not a restatement of the original request. Omit the field
        entirely for any verdict other than "incomplete", and omit it when you cannot name the missing work
        concretely enough to act on: an instruction you had to guess at is worse than none.

        Use "no_observable_effect" ONLY when you can name why the change cannot matter — dead branch, value
        never read, wrong layer. Use "incomplete" when the change is a genuine start on what was asked but
        the working behaviour is missing, and NAME what is missing in the explanation. When the change plainly
        delivers the described behaviour, say "alters_behaviour". When you genuinely cannot tell from the diff
        alone, say "unclear" — that is a useful answer and guessing is not.
        """;
}
