/*
 * Validates and applies state updates carried in a JSON decision. An update is either a full
 * replacement state or a partial change set merged into the current state. TryUpdate chooses the
 * form, builds a candidate, checks version, objective, collections, question and finding links,
 * next action and readiness, and only then returns the candidate. CollectSources separately fills
 * a caller-owned dictionary of observation references parsed from tool observation JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarneTo.Api.Core.Agent;

internal static class InvestigationStateContract
{
    /// <summary>
    /// Web defaults read properties case-insensitively and write camelCase names.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Name of the partial-update object in a decision. It is read only when no full
    /// investigationState property is present.
    /// </summary>
    internal const string ChangesField = "investigationStateChanges";

    /// <summary>
    /// Builds an unvalidated candidate from a change set. Absent properties keep their current
    /// values, and TryUpdate performs all checks afterwards.
    /// </summary>
    private static InvestigationState Merge(InvestigationState current, JsonElement changes)
    {
        // A missing or JSON-null property yields default. The ?? fallbacks below therefore keep
        // current values for arrays.
        T? Get<T>(string name) => changes.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? JsonSerializer.Deserialize<T>(value, Json) : default;
        // Has separates an explicit null from absence, so the single-value fields below are
        // cleared by sending null, unlike the array fields.
        bool Has(string name) => changes.TryGetProperty(name, out _);
        // Upserts by ID: a matching ID replaces the existing item in place, new IDs are appended
        // in first-seen order, and a repeated ID keeps its last copy. Example: existing [A,B] and
        // changed [C,B',C'] give [A,B',C'].
        TItem[] Identifiers<TItem>(TItem[] existing, TItem[]? changed, Func<TItem, string?> id)
        {
            if (changed is null)
                return existing;
            var replaced = new Dictionary<string, TItem>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var item in changed.Where(static item => item is not null))
            {
                // A null ID maps to the empty-string key, so all ID-less items share one slot;
                // validation later rejects blank IDs.
                var key = id(item) ?? string.Empty;
                if (!replaced.ContainsKey(key))
                    order.Add(key);
                replaced[key] = item;
            }
            // Remove takes each matched item out of the dictionary, so the append step adds only
            // IDs that were not already present.
            var merged = existing.Select(item => replaced.Remove(id(item) ?? string.Empty, out var changedItem)
                ? changedItem : item).ToList();
            merged.AddRange(order.Where(replaced.ContainsKey).Select(key => replaced[key]));
            return merged.ToArray();
        }
        // Free-text lists only grow: additions are appended and duplicates dropped ordinally, so a
        // change set cannot delete an entry.
        string[] Text(string[] existing, string[]? added)
            => added is null ? existing : existing.Concat(added).Distinct(StringComparer.Ordinal).ToArray();
        return current with
        {
            AcceptanceConditions = Get<string[]>("acceptanceConditions") ?? current.AcceptanceConditions,
            Questions = Identifiers(current.Questions, Get<InvestigationQuestion[]>("questions"), static q => q?.Id),
            Findings = Identifiers(current.Findings, Get<InvestigationFinding[]>("findings"), static f => f?.Id),
            Assumptions = Text(current.Assumptions, Get<string[]>("assumptions")),
            Blockers = Text(current.Blockers, Get<string[]>("blockers")),
            ActiveQuestionId = Has("activeQuestionId") ? Get<string>("activeQuestionId") : current.ActiveQuestionId,
            NextAction = Has("nextAction") ? Get<InvestigationNextAction>("nextAction") : current.NextAction,
            Readiness = Has("readiness") ? Get<InvestigationReadiness>("readiness") : current.Readiness,
            ActionBasis = Has("actionBasis") ? Get<InvestigationActionBasis>("actionBasis") : current.ActionBasis,
            Progress = Has("progress") ? Get<InvestigationProgress>("progress") : current.Progress,
            Handoff = Has("handoff") ? Get<InvestigationHandoff>("handoff") : current.Handoff
        };
    }

    /// <summary>
    /// Returns false with a null error when the decision carries no update. It returns false with a
    /// message when the update is invalid, and true with the validated state otherwise. updated
    /// stays current on both false paths.
    /// </summary>
    internal static bool TryUpdate(
        JsonElement decision,
        InvestigationState current,
        IReadOnlySet<string> observationIds,
        out InvestigationState updated,
        out string? error)
    {
        updated = current;
        error = null;
        JsonElement state = default;
        // A full state takes precedence, and any change set alongside it is ignored.
        var hasFullState = decision.ValueKind == JsonValueKind.Object
            && decision.TryGetProperty("investigationState", out state);
        var hasChanges = !hasFullState && decision.ValueKind == JsonValueKind.Object
            && decision.TryGetProperty(ChangesField, out var changes)
            && changes.ValueKind == JsonValueKind.Object;
        if (!hasFullState && !hasChanges)
            return false;

        try
        {
            // Deserialization failures in either form surface as JsonException and become the
            // error message.
            var candidate = hasFullState
                ? JsonSerializer.Deserialize<InvestigationState>(state, Json)
                : Merge(current, decision.GetProperty(ChangesField));
            if (candidate is null || candidate.Version != 1 || candidate.Objective != current.Objective)
                throw new JsonException("Keep version 1 and the original objective unchanged.");
            // Deserialized arrays can still be null when the JSON omits them, so each collection
            // is checked explicitly.
            if (candidate.AcceptanceConditions is null || candidate.Questions is null || candidate.Findings is null
                || candidate.Assumptions is null || candidate.Blockers is null
                || candidate.AcceptanceConditions.Any(string.IsNullOrWhiteSpace)
                || candidate.Assumptions.Any(string.IsNullOrWhiteSpace) || candidate.Blockers.Any(string.IsNullOrWhiteSpace))
                throw new JsonException("State collections must be arrays with nonempty entries.");

            // Question IDs are gathered while uniqueness is checked, so findings can be validated
            // against them.
            var questions = new HashSet<string>(StringComparer.Ordinal);
            foreach (var question in candidate.Questions)
            {
                if (question is null || string.IsNullOrWhiteSpace(question.Id) || string.IsNullOrWhiteSpace(question.Question)
                    || !Enum.IsDefined(question.Status) || !questions.Add(question.Id))
                    throw new JsonException("Questions require unique IDs, text and a valid status.");
            }
            // A null active question means none is active. Otherwise it must name an open question
            // in the candidate.
            if (candidate.ActiveQuestionId is not null
                && !candidate.Questions.Any(q => q.Id == candidate.ActiveQuestionId && q.Status == InvestigationQuestionStatus.Open))
                throw new JsonException("The active question must reference an open question.");

            var findings = new HashSet<string>(StringComparer.Ordinal);
            foreach (var finding in candidate.Findings)
            {
                // Each finding must cite at least one observation, and every cited ID must be in
                // observationIds. A question link, if given, must name a question in this
                // candidate.
                if (finding is null || string.IsNullOrWhiteSpace(finding.Id) || string.IsNullOrWhiteSpace(finding.Claim)
                    || !findings.Add(finding.Id) || finding.ObservationIds is not { Length: > 0 }
                    || finding.ObservationIds.Any(id => !observationIds.Contains(id))
                    || (finding.QuestionId is not null && !questions.Contains(finding.QuestionId)))
                    throw new JsonException("Findings require unique IDs, a claim, existing observation IDs, and a valid question link when supplied.");
            }
            // A next action requires an active question and must target it. Its purpose and
            // decision value must be non-blank.
            if (candidate.NextAction is { } next && (next.QuestionId != candidate.ActiveQuestionId
                || candidate.ActiveQuestionId is null
                || string.IsNullOrWhiteSpace(next.Purpose) || string.IsNullOrWhiteSpace(next.ExpectedDecisionValue)))
                throw new JsonException("Next action must address the active question and state its purpose and decision value.");
            if (!Enum.IsDefined(candidate.Readiness))
                throw new JsonException("Invalid readiness value.");

            // Evidence sources always come from the current state, so neither update form can
            // change them.
            updated = candidate with { EvidenceSources = current.EvidenceSources };
            return true;
        }
        catch (JsonException failure)
        {
            error = failure.Message;
            return false;
        }
    }

    /// <summary>
    /// Adds one reference per new observation ID and keeps the first entry when an ID repeats. An
    /// observation is skipped if it is not an object or lacks a string observationId or boolean
    /// succeeded.
    /// </summary>
    internal static void CollectSources(
        IEnumerable<string> observations,
        IDictionary<string, InvestigationObservationReference> sources)
    {
        foreach (var observation in observations)
        {
            // Malformed observation JSON, or an attempt object that fails to deserialize, skips
            // that observation instead of aborting the loop.
            try
            {
                using var document = JsonDocument.Parse(observation);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("observationId", out var idElement)
                    || idElement.ValueKind != JsonValueKind.String || !root.TryGetProperty("succeeded", out var successElement)
                    || successElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    continue;
                // Observations whose promptPayloadKind is state or control are not recorded as
                // sources.
                if (root.TryGetProperty("promptPayloadKind", out var kindElement)
                    && kindElement.ValueKind == JsonValueKind.String
                    && kindElement.GetString() is "state" or "control")
                    continue;
                var id = idElement.GetString()!;
                string? path = null;
                // A path is recorded only when output is an object with a string path. Without a
                // path, the source cannot be reused across runs.
                if (root.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.Object
                    && output.TryGetProperty("path", out var pathElement) && pathElement.ValueKind == JsonValueKind.String)
                    path = pathElement.GetString();
                InvestigationToolAttempt? attempt = null;
                if (root.TryGetProperty("attempt", out var attemptElement) && attemptElement.ValueKind == JsonValueKind.Object)
                    attempt = JsonSerializer.Deserialize<InvestigationToolAttempt>(attemptElement, Json);
                if (!sources.ContainsKey(id))
                    sources[id] = new(id, root.GetProperty("tool").GetString()!, root.GetProperty("message").GetString()!, path, successElement.GetBoolean(), null, attempt);
            }
            catch (JsonException)
            {
            }
        }
    }
}
