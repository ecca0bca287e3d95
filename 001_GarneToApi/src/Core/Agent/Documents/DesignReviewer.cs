using System.Text.Json;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Documents;

/// <summary>
/// Reviews a design document the way a senior technical reviewer would, before it is shown to the
/// person. It looks for defects such as an index named in two different places, a table that could
/// not hold one of its own cases, a summary that contradicts its detailed section, or a partial index
/// doing a foreign key's job. The writer already reviews each file it writes (CodeReviewer), but a
/// design produced with create_document is one artifact written section by section, where no single
/// write ever sees the whole document. This is the whole-document pass: one read-only,
/// provider-agnostic call over the finished design, returning the problems a reviewer would find and
/// writing nothing. Whether the findings change the document is the person's decision, so this
/// service never edits.
/// </summary>
public sealed class DesignReviewer : IDesignReviewer
{
    private const string SystemPrompt = """
        You are reviewing a technical design document before it is shown to the person who asked for it. Read all of it
        and find the problems a senior reviewer would find. Do not praise it and do not restate it.

        Check it through each lens:
        CONSISTENCY - Do sections agree with each other (a summary and its detailed section, a diagram and the text, an
          index named in two places)? Is every concept that is described as generic actually stored and handled for every
          case it claims to cover? Is any fact stored in two places that can drift apart?
        DATABASE FEASIBILITY - Would every table, key, index, constraint and partitioning scheme actually work in the
          database the document chose? Name the database rule a design breaks (for example a partial or exclusion
          constraint that refers to another table, a unique key on a partitioned table without the partition column, an
          extension that is required but not mentioned).
        SECURITY - Are isolation, authentication, authorization and data protection actually designed, or only named?
          Is anything security-relevant left to a decision that the rest of the design has already assumed?
        SCOPE AND EFFORT - Is the plan's effort credible for the scope, team and phases it lists? Is there time for
          testing, acceptance, migration and contingency?
        CONTRADICTIONS - Does any choice depend on a decision that is still listed as open (a library that only runs on
          one of two candidate stacks, a schema that already assumes one side of an open question)?

        Report only real problems, each once, with the section it is in. For each: the fix, concretely - or, when the
        fix is the user's choice to make, needsDecision true and no fix.

        Reply with JSON only:
        {"findings":[{"section":"3.3","lens":"consistency|database feasibility|security|scope and effort|contradictions","problem":"what is wrong and why","severity":"high|medium|low","fix":"the concrete change, or null","needsDecision":false}]}
        """;

    private readonly ILogger<DesignReviewer> _logger;

    public DesignReviewer(ILogger<DesignReviewer> logger)
    {
        _logger = logger;
    }

    public async Task<DesignReview> ReviewAsync(string objective, string documentPath, string document, ILLMProvider provider, CancellationToken cancellationToken)
    {
        try
        {
            LlmProviderResponse response = await provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Validate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "review.design.document.v1",
                Profile = LlmExecutionProfile.Fast,
                ResponseFormat = LlmResponseFormat.JsonObject,
                // Thinking off: this is a checking pass, and an uncapped reasoner spends its whole
                // allowance on hidden reasoning and returns none of it (an empty reply with finish
                // reason "length").
                ThinkingLevel = ThinkingLevel.None,
                MaxCompletionTokens = 12000,
                Messages =
                [
                    new PromptMessage { Role = "system", Content = SystemPrompt },
                    new PromptMessage { Role = "user", Content = $"What the user asked for:\n{objective}\n\nThe document ({documentPath}):\n--- DOCUMENT ---\n{document}\n--- END DOCUMENT ---" }
                ],
            }, cancellationToken).ConfigureAwait(false);

            // A payload that parsed as a JSON object is re-serialized as its raw text so Parse
            // handles it like a text reply; any other payload kind falls back to the plain text.
            string content = response.Payload.ValueKind == JsonValueKind.Object ? response.Payload.GetRawText() : response.TextContent;
            return Parse(content)
                ?? new DesignReview([], $"the reply was not a list of findings ({content?.Length ?? 0} chars, finish: {response.FinishReason ?? "unknown"})");
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Credit exhaustion is rethrown so the caller can stop the run; every other failure
            // becomes an empty review below instead of failing the write.
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The design review could not run for {Document}.", documentPath);
            // The review is advisory: a failed call yields no findings plus a reason, so the
            // document still reaches the person.
            return new DesignReview([], exception.Message);
        }
    }

    internal static DesignReview? Parse(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        string text = content.Trim();
        // The reply may wrap the JSON in prose or a code fence, so the span from the first '{' to
        // the last '}' is parsed. For "Here: {"findings":[]} done" that is {"findings":[]}.
        int start = text.IndexOf('{');
        int end = text.LastIndexOf('}');
        // A null return, not an empty review, signals an unusable reply, so the caller can report
        // its length and finish reason.
        if (start < 0 || end <= start)
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(text[start..(end + 1)]);
            // A root without a "findings" array counts as unparseable rather than as "no problems
            // found".
            if (!document.RootElement.TryGetProperty("findings", out JsonElement findingsElement) || findingsElement.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            List<DesignFinding> findings = [];
            foreach (JsonElement item in findingsElement.EnumerateArray())
            {
                string? problem = Text(item, "problem");
                // A finding without a problem text carries nothing to act on and is dropped; the
                // other fields fall back to defaults instead.
                if (string.IsNullOrWhiteSpace(problem))
                {
                    continue;
                }

                findings.Add(new DesignFinding(
                    Text(item, "section") ?? string.Empty,
                    Text(item, "lens") ?? string.Empty,
                    problem,
                    Text(item, "severity") ?? "medium",
                    Text(item, "fix"),
                    item.TryGetProperty("needsDecision", out JsonElement needs) && needs.ValueKind == JsonValueKind.True));
            }

            return new DesignReview(findings);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement item, string name)
    {
        // Blank and non-string values become null, so callers never see whitespace-only text;
        // present values are trimmed.
        return item.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!.Trim()
            : null;
    }
}

/// <summary>
/// Section and Lens are empty strings, never null, when the model left them out; Fix stays null
/// when there is no concrete change.
/// </summary>
public sealed record DesignFinding(
    string Section,
    string Lens,
    string Problem,
    string Severity,
    string? Fix,
    bool NeedsDecision);

/// <summary>
/// Failure is null when the reply parsed, even with zero findings, and holds a reason when the
/// review could not run or be read.
/// </summary>
public sealed record DesignReview(
    IReadOnlyList<DesignFinding> Findings,
    string? Failure = null);
