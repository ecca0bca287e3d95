/*
 * Asks an LLM which project memories to add, update or delete after a run. It sends a system
 * message holding the fixed Prompt and a user message built by Describe from the run's request,
 * outcome, reply and existing memories. The provider is picked from request.UseLocal and asked for
 * a JSON object, and the answer is turned into operations by ProjectMemoryPrompt.ReadOperations.
 * Any failure other than the caller's own cancellation yields an empty list, so nothing is
 * applied.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Memory;

/// <summary>
/// One LLM call, as a sub-step of the just-finished run, that reads what happened and what the
/// project's memory already says and answers with the memories to keep, change or drop.
/// </summary>
public sealed class LlmProjectMemoryKeeper : IProjectMemoryKeeper
{
    /// <summary>
    /// The JSON shape at the end must match ReadOperations: an "operations" array of objects with
    /// string fields. The name rule mirrors FileProjectMemoryStore's pattern, so entries whose
    /// names break it are dropped when read.
    /// </summary>
    internal const string Prompt =
        """
        You keep the memory of a coding assistant for ONE project. Each memory is a short note the assistant reads at the
        start of every later conversation in this project, so a new conversation - a day or a month later - knows what
        happened before. You have just been shown one finished run. Decide what, if anything, to add, update or delete.

        Kinds of memory (the "type"):
        - "user": who the user is and how they like to work (their role, expertise, preferences).
        - "feedback": guidance the user gave on how the assistant should work - corrections ("don't do X") and confirmed
          approaches - with WHY, so it applies to cases the user did not mention.
        "user" and "feedback" memories come ONLY from the user's own words in their request - quote them. Never from the
        assistant's reply, its checks or its own way of working: those are not the user's preferences.
        - "project": the state of the work that the code alone does not tell: what the user asked for and what came of
          it (built, changed, proposed but NOT applied and why, failed), decisions and their reasons, work still owed,
          names that changed. Name files and symbols exactly.
        - "reference": pointers to outside resources (URLs, tickets, dashboards).

        Rules:
        - The assistant's reply is its own account and can be wrong. Record what it CLAIMED as its claim ("the run
          reported ..."), and state as fact only what the outcome lines say (applied or not, files).
        - Keep a memory short and factual. For feedback and project, end with "Why:" and "How to apply:" lines.
        - Do not save what the code itself shows (how a file is structured, what a function does) - only what it
          does not: the request, the outcome, the reason, the decision, the preference.
        - A run that changed nothing and taught nothing new needs no memory: return no operations. A question answered
          or an explanation given - however long - is NOT worth remembering by itself ("the user asked how X works" is
          noise). Remember it only if it surfaced something the code does not show: a decision, a preference, a fact
          the user stated (a name, a constraint, a deadline), or a problem found and left open.
        - Most runs need no memory at all. Fewer, better memories beat a log of every request.
        - Before adding, check the existing memories: if one already covers it, UPDATE that one (give its full new
          text) instead of adding a duplicate. If an existing memory is now wrong (this run superseded it), update or
          delete it.
        - Write absolute dates (the run's date is given), never "today" or "yesterday".
        - Never store secrets, keys or passwords.
        - name: kebab-case, at most 64 characters, stable (the same subject keeps the same name).
        - description: one line, used to decide relevance later.

        Return JSON only:
        {"operations": [{"op": "add" | "update" | "delete", "name": "...", "description": "...", "type": "user|feedback|project|reference", "body": "..."}]}
        For "delete", only "op" and "name". An empty list is a valid answer.
        """;

    private readonly ILLMProviderFactory _providers;
    private readonly ILogger<LlmProjectMemoryKeeper> _logger;

    public LlmProjectMemoryKeeper(ILLMProviderFactory providers, ILogger<LlmProjectMemoryKeeper> logger)
    {
        _providers = providers;
        _logger = logger;
    }

    public async Task<IReadOnlyList<ProjectMemoryOperation>> KeepAsync(
        ProjectMemoryTurn turn,
        IReadOnlyList<ProjectMemoryEntry> memories,
        AgentRequest request,
        CancellationToken cancellationToken)
    {
        // Cancellation through this call's token propagates. Any other OperationCanceledException
        // is logged and swallowed like any other error, and exhausted credits return empty without
        // a log.
        try
        {
            var provider = _providers.Create(request.UseLocal);
            // Structured JSON with no thinking and at most 2000 completion tokens; an answer cut
            // off at that limit fails to parse, and the catch below then returns an empty list.
            var response = await provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "memory.project.keeper.v1",
                Profile = LlmExecutionProfile.Structured,
                ResponseFormat = LlmResponseFormat.JsonObject,
                ThinkingLevel = ThinkingLevel.None,
                MaxCompletionTokens = 2000,
                Messages =
                [
                    new PromptMessage { Role = "system", Content = Prompt },
                    new PromptMessage { Role = "user", Content = Describe(turn, memories) }
                ]
            }, cancellationToken).ConfigureAwait(false);

            // The provider's Payload is preferred when it is already a JSON object; otherwise the
            // text reply is parsed. Empty text becomes "{}", which ReadOperations reads as no
            // operations. Text that is not JSON makes JsonDocument.Parse throw, and the general
            // catch turns that into an empty list.
            var text = response.Payload.ValueKind == JsonValueKind.Object ? response.Payload.GetRawText() : response.TextContent;
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            return ProjectMemoryPrompt.ReadOperations(document.RootElement);
        }
        catch (ManagedCreditsExhaustedException)
        {
            // The user's credits are gone; nothing is kept.
            return [];
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // A memory that could not be kept is not a reason to fail the run that produced it.
            _logger.LogWarning(exception, "The project memory could not be updated after this run.");
            return [];
        }
    }

    /// <summary>The run and the standing memories, framed so the model cannot mistake one for the other.</summary>
    internal static string Describe(ProjectMemoryTurn turn, IReadOnlyList<ProjectMemoryEntry> memories)
    {
        // The date is given as yyyy-MM-dd, so the model can write the absolute dates the prompt
        // requires. The request goes in as typed, without a length cap.
        var builder = new StringBuilder()
            .AppendLine($"The run's date: {turn.Date:yyyy-MM-dd}")
            .AppendLine()
            .AppendLine("The user's request (as typed):")
            .AppendLine(turn.Request)
            .AppendLine();

        // This section is added only when a follow-up exists. It marks the round as not
        // user-asked, capped at 4000 characters.
        if (!string.IsNullOrWhiteSpace(turn.OwnFollowUp))
        {
            builder
                .AppendLine("This round was the assistant's OWN follow-up work within that request - the user did not ask for it:")
                .AppendLine(Bounded(turn.OwnFollowUp, 4000))
                .AppendLine();
        }

        builder.AppendLine($"How the run ended: {turn.Status}");
        // When Applied is null, neither the applied nor the not-applied line appears.
        if (turn.Applied is { } applied)
        {
            builder.AppendLine(applied
                ? "Its change WAS applied to the user's files."
                : "Its change was NOT applied - the user's files were not changed.");
        }

        if (!string.IsNullOrWhiteSpace(turn.NotAppliedReason))
        {
            builder.AppendLine($"Why not: {turn.NotAppliedReason}");
        }

        if (turn.FilesChanged.Count > 0)
        {
            builder.AppendLine($"Files: {string.Join(", ", turn.FilesChanged)}");
        }

        // The reply is capped at 12,000 characters, so a 15,000-character reply keeps its first
        // 12,000 plus "…". Memories are rendered under the default 48,000-character limit, with
        // the overflow listed as an index; an empty list renders null, which shows as "(none
        // yet)".
        builder
            .AppendLine()
            .AppendLine("The assistant's reply (its own account - may be mistaken):")
            .AppendLine(string.IsNullOrWhiteSpace(turn.Reply) ? "(none)" : Bounded(turn.Reply, 12_000))
            .AppendLine()
            .AppendLine("The existing memories:")
            .AppendLine(ProjectMemoryPrompt.Render(memories) ?? "(none yet)");

        return builder.ToString();
    }

    /// <summary>
    /// Cuts by string length and adds one ellipsis character: "abcdef" with max 3 becomes "abc…".
    /// </summary>
    private static string Bounded(string text, int max) => text.Length <= max ? text : text[..max] + "…";
}
