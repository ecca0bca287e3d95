/*
 * Sorts the JSON strings gathered during an investigation by promptPayloadKind and checks the
 * model's proposed next step against them. Separate is the single classifier behind HasActivity,
 * CompactTools and ReadState: control, state and user-context entries keep only their last copy,
 * recall entries keep the last copy per tool, and everything else, non-JSON text included, counts
 * as a tool observation. InvestigationProtocol parses the model's action string, returns the first
 * rule a proposed state breaks as a message for the model, reads IDs and attempts out of entries,
 * and blocks retrying a target proven missing.
 */
using System.Text.Json;

namespace GarneTo.Api.Core.Agent;

internal static class InvestigationPromptPayload
{
    /// <summary>
    /// True when anything besides the state entry is present: [state] gives false, [state, tool]
    /// gives true, and an empty list gives false; control and recall entries count as activity too.
    /// </summary>
    internal static bool HasActivity(IReadOnlyList<string> observations) =>
        observations.Count > (Separate(observations).State.Length > 0 ? 1 : 0);

    /// <summary>
    /// Flags the last newCount items as new: with five items and newCount 2, indices 3 and 4 get
    /// isNew true; newCount 0 flags none, and a count above items.Count flags all.
    /// </summary>
    internal static string UserContextEntry(IReadOnlyList<string> items, int newCount) =>
        JsonSerializer.Serialize(new { promptPayloadKind = "user_context", items = items.Select((text, index) => new { text, isNew = index >= items.Count - newCount }).ToArray() });

    internal static string RenderUserContext(string entry)
    {
        // Parse errors and missing properties are not caught here, so a non-blank entry must be
        // shaped like UserContextEntry output.
        if (string.IsNullOrWhiteSpace(entry)) return string.Empty;
        using var document = JsonDocument.Parse(entry);
        var lines = document.RootElement.GetProperty("items").EnumerateArray()
            .Select(item => "- " + (item.GetProperty("isNew").GetBoolean() ? "[NEW] " : string.Empty) + item.GetProperty("text").GetString())
            .ToArray();
        // Each item becomes one bullet line, such as "- [NEW] text" for a new item, joined with
        // newlines.
        return lines.Length == 0 ? string.Empty : string.Join('\n', lines);
    }

    // Compact tool observations only; recall, control, state and user-context
    // entries pass through verbatim after them.
    internal static IReadOnlyList<string> CompactTools(
        IReadOnlyList<string> observations,
        Func<IReadOnlyList<string>, IReadOnlyList<string>> compact)
    {
        var parts = Separate(observations);
        // The compaction callback sees only tool observations, so it can never drop a protected
        // entry; duplicate control, state and user-context entries and superseded recalls are
        // already gone, because Separate keeps only the latest of each.
        return compact(parts.ToolObservations).Concat(parts.ProtectedObservations).ToArray();
    }

    /// <summary>
    /// Single pass in input order; anything that is not a JSON object with a string
    /// promptPayloadKind of a known value, or is a recall entry without a tool property, is kept as
    /// a tool observation.
    /// </summary>
    internal static Parts Separate(IReadOnlyList<string> observations)
    {
        string? controls = null;
        string? state = null;
        var recallByTool = new Dictionary<string, string>(StringComparer.Ordinal);
        string? userContext = null;
        var tools = new List<string>();
        foreach (var observation in observations)
        {
            try
            {
                using var document = JsonDocument.Parse(observation);
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("promptPayloadKind", out var kind)
                    && kind.ValueKind == JsonValueKind.String)
                {
                    // A later control, state or user-context entry overwrites an earlier one, so
                    // only the last of each survives.
                    if (kind.GetString() == "control") { controls = observation; continue; }
                    if (kind.GetString() == "state") { state = observation; continue; }
                    if (kind.GetString() == "user_context") { userContext = observation; continue; }
                    // A recall entry without a tool property falls through to the tool list below,
                    // and a JSON null tool value is keyed as "recall".
                    if (kind.GetString() == "recall" && document.RootElement.TryGetProperty("tool", out var recalled))
                    {
                        // one observationId may recall many tools; supersede per tool, not globally
                        recallByTool[recalled.GetString() ?? "recall"] = observation;
                        continue;
                    }
                }
            }
            catch (JsonException)
            {
                // invalid sequence inputs may be arbitrary text; preserve them
                tools.Add(observation);
                // Without this continue, the add below would list the same text a second time.
                continue;
            }
            // Reached for JSON with no recognised kind, including non-object roots.
            tools.Add(observation);
        }

        // Protected entries are ordered with recalls first, then control, state and user context.
        var protectedObservations = recallByTool.Values
            .Concat(controls is null ? [] : [controls])
            .Concat(state is null ? [] : [state])
            .Concat(userContext is null ? [] : [userContext])
            .ToArray();
        // Absent control, state and user-context entries become empty strings, and Recall joins
        // the kept recall entries with newlines.
        return new(controls ?? string.Empty, string.Join('\n', recallByTool.Values), state ?? string.Empty, tools, protectedObservations, userContext ?? string.Empty);
    }

    /// <summary>
    /// Returns null without a state entry; otherwise the entry must contain output.state, and a
    /// missing path throws rather than returning null.
    /// </summary>
    internal static InvestigationState? ReadState(IReadOnlyList<string> observations)
    {
        var state = Separate(observations).State;
        if (state.Length == 0) return null;
        using var document = JsonDocument.Parse(state);
        return document.RootElement.GetProperty("output").GetProperty("state").Deserialize<InvestigationState>(InvestigationStateContract.Json);
    }

    internal sealed record Parts(
        string Controls,
        string Recall,
        string State,
        IReadOnlyList<string> ToolObservations,
        IReadOnlyList<string> ProtectedObservations,
        string UserContext = "");
}

// The engine's side of the LLM's action-selection task: how the model's
// decision is parsed and what invalid state it may not execute. Kept apart from
// the orchestration that answers an accepted decision.
internal static class InvestigationProtocol
{
    /// <summary>
    /// Matching is exact and case-sensitive, and an unknown value still sets ToolCall, so the
    /// action is meaningful only when this returns true.
    /// </summary>
    internal static bool TryParseAction(string value, out DecisionAction action)
    {
        action = value switch
        {
            "tool_call" => DecisionAction.ToolCall,
            "final" => DecisionAction.Final,
            "sub_questions" => DecisionAction.SubQuestions,
            _ => DecisionAction.ToolCall
        };
        return value is "tool_call" or "final" or "sub_questions";
    }
    internal enum DecisionAction
    {
        ToolCall,
        Final,
        SubQuestions
    }
    /// <summary>
    /// Returns the first broken rule as a message for the model, or null when the state may run.
    /// Acceptance conditions and finding links apply to every action, a pending tool result must be
    /// assessed before anything else, and a final answer skips the tool-call rules that follow.
    /// </summary>
    internal static string? Validate(
        InvestigationState state,
        string action,
        string? pendingObservationId,
        string? pendingQuestionId,
        IReadOnlySet<string> knownIds)
    {
        if (state.AcceptanceConditions.Length == 0) return "State must name the acceptance conditions for this objective.";
        if (state.Findings.Any(finding => finding.QuestionId is null)) return "Link every finding to the question it answers so stale evidence can invalidate only that question.";
        if (pendingObservationId is not null)
        {
            var progress = state.Progress;
            // A null progress always fails here, because the Contains test yields null rather than
            // true; once that test passes, progress and ObservationIds are non-null for the
            // unguarded accesses after it. Enum.IsDefined rejects numeric outcomes outside the
            // enum.
            if (progress?.QuestionId != pendingQuestionId
                || progress?.ObservationIds?.Contains(pendingObservationId) != true
                || progress.ObservationIds.Any(id => !knownIds.Contains(id))
                || !Enum.IsDefined(progress.Outcome)
                || string.IsNullOrWhiteSpace(progress.Explanation))
                return "Assess the pending tool result for its original question, cite its observation ID, and explain the outcome before choosing another action.";
            if (!state.Questions.Any(q => q.Id == progress.QuestionId)) return "Keep the question associated with the pending result in the state.";
            // A QuestionAnswered outcome must be mirrored by the question's status, so the claim
            // and the question list cannot disagree.
            if (progress.Outcome is InvestigationProgressKind.QuestionAnswered && !state.Questions.Any(q => q.Id == progress.QuestionId && q.Status == InvestigationQuestionStatus.Answered)) return "Mark the answered question Answered in the state.";
        }
        // Parsing comes after the pending-result checks, so an unassessed result is reported
        // before an unsupported action.
        if (!InvestigationProtocol.TryParseAction(action, out var decision)) return "Use a supported action value.";
        if (decision == InvestigationProtocol.DecisionAction.Final) return null;
        // Applies to both tool_call and sub_questions, since only final has returned above.
        if (state.NextAction is null || state.ActiveQuestionId is null) return "Choose an active open question and provide nextAction for this tool call.";
        var basis = state.ActionBasis;
        // An empty ObservationIds list passes here but then needs a DiscoveryReason below; at
        // least one outcome decision is required, none may be blank, and each cited ID must be in
        // knownIds.
        if (basis?.ObservationIds is null || basis.OutcomeDecisions is not { Length: > 0 }
            || basis.OutcomeDecisions.Any(string.IsNullOrWhiteSpace)
            || basis.ObservationIds.Any(id => !knownIds.Contains(id)))
            return "Provide actionBasis with valid observation IDs and the decisions the possible outcomes would change.";
        if (basis.ObservationIds.Length == 0 && string.IsNullOrWhiteSpace(basis.DiscoveryReason))
            return "Justify initial discovery explicitly; otherwise cite the evidence leading to this action.";
        return null;
    }

    /// <summary>
    /// Returns null for text that is not JSON or has no observationId property.
    /// </summary>
    internal static string? ObservationId(string observation)
    {
        try
        {
            using var document = JsonDocument.Parse(observation);
            return document.RootElement.TryGetProperty("observationId", out var id) ? id.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Yields null for non-JSON text or when no attempt property exists.
    /// </summary>
    internal static InvestigationToolAttempt? Attempt(string observation)
    {
        try
        {
            using var document = JsonDocument.Parse(observation);
            return document.RootElement.TryGetProperty("attempt", out var attempt)
                ? attempt.Deserialize<InvestigationToolAttempt>(InvestigationStateContract.Json)
                : null;
        }
        catch (JsonException) { return null; }
    }

    internal static string? ValidateFailedActionTransition(
        InvestigationToolAttempt? failedAttempt,
        InvestigationToolAttempt? proposedAttempt)
    {
        // Only a PathNotFound failure restricts the next step, and only when a next attempt is
        // proposed.
        if (failedAttempt?.FailureKind != InvestigationToolFailureKind.PathNotFound || proposedAttempt is null) return null;
        // Targets compare ignoring case, so a failed "src/A.cs" also blocks "SRC/a.cs" through any
        // other file tool.
        if (!string.Equals(failedAttempt.ResolvedRelativeTarget, proposedAttempt.ResolvedRelativeTarget, StringComparison.OrdinalIgnoreCase)) return null;
        return "The previous file action proved this canonical workspace target does not exist. Choose a different target established by evidence, or return a supported blocker; do not retry the same target through another file tool.";
    }
}

/// <summary>
/// Arguments stays usable only while its source JsonDocument is undisposed, unless the element was
/// cloned.
/// </summary>
public sealed record InvestigationReadCall(int Index, string Tool, JsonElement Arguments);
