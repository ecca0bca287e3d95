using System.Text.Json;
using GarneTo.Api.Core.Agent.Persistence;

namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// Bounded display projection over the durable conversation log; the cursor follows monotonic
/// <see cref="ConversationEntry.EntryId"/>.
/// </summary>
public static class ConversationLogDisplayProjection
{
    private const string WrapperStart = "Conversation so far:\n";
    private const string WrapperMessageStart = "\n\nNow the user says: \"";
    private const string WrapperEnd = "\"\nContinue the conversation and respond to the user's latest message using the context above.";

    public static IReadOnlyList<ConversationDisplayEntry> Read(
        IConversationLog conversationLog,
        string conversationKey,
        long afterEntryId = 0,
        int max = 500)
    {
        // Clamp keeps the output size between 1 and 5000 rows; a zero or negative max still yields
        // one row, and 10000 yields 5000.
        var bounded = Math.Clamp(max, 1, 5000);
        var history = new List<ConversationEntry>();
        var cursor = 0L;
        // The whole log is always read from the start, because remapping, clarification folding
        // and duplicate matching depend on entries that come before afterEntryId; the cursor only
        // trims the projected rows.
        while (true)
        {
            var page = conversationLog.Read(conversationKey, cursor, 5000);
            history.AddRange(page);
            // A page shorter than 5000 ends paging. A log that holds an exact multiple of 5000
            // entries costs one extra read that comes back empty.
            if (page.Count < 5000) break;
            cursor = page[^1].EntryId;
        }
        // Filtering happens after projection so that rows before the cursor still take part in
        // deduplication. With afterEntryId 120 and max 50, the result is the first 50 projected
        // rows whose EntryId is above 120.
        return ProjectHistory(history).Where(row => row.EntryId > afterEntryId).Take(bounded).ToArray();
    }

    internal static IReadOnlyList<ConversationDisplayEntry> ProjectHistory(
        IReadOnlyList<ConversationEntry> history)
    {
        var rows = new List<ConversationDisplayEntry>();
        var remapped = new Dictionary<string, string?>(StringComparer.Ordinal);
        var managedTaskIds = new HashSet<string>(StringComparer.Ordinal);
        var indexedApprovals = new HashSet<string>(StringComparer.Ordinal);
        // First pass over task-bound events only. It builds the lookups that the second pass needs
        // before any row is emitted: auto-approval identities, mirror-to-real run ids, and threads
        // that began a managed plan at step 0.
        foreach (var mirror in history.Where(e =>
                     e.Kind == ConversationEntryKind.Event && e.TaskId is not null))
        {
            if (ReadString(mirror.Payload, "eventName") == "action_auto_approved"
                && Property(mirror.Payload, "actionRequest") is { } autoRequest
                && (ReadString(autoRequest, "tool") ?? ReadString(autoRequest, "Tool")) is { } autoTool)
            {
                var description = (ReadString(autoRequest, "description") ?? ReadString(autoRequest, "Description"))?.Trim();
                var source = ReadString(Property(mirror.Payload, "actionDecision"), "source")?.Trim();
                // This text has to match character for character the command that the matching
                // ClientEntry tool row carries, since both sides feed ApprovalMirrorIdentity. A
                // request without a description falls back to the tool name, and one without a
                // source falls back to "worker policy".
                var shown = $"Auto-approved: {(string.IsNullOrEmpty(description) ? autoTool : description)} ({(string.IsNullOrEmpty(source) ? "worker policy" : source)})";
                indexedApprovals.Add(ApprovalMirrorIdentity(
                    mirror.TaskId!,
                    autoTool,
                    shown,
                    Property(autoRequest, "targets") ?? Property(autoRequest, "Targets")));
            }
            // The payload taskId is the mirrored run id and mirror.TaskId is the real one. An
            // empty id, or one equal to its own thread, is not a mirror.
            if (ReadString(mirror.Payload, "taskId") is { Length: > 0 } runId && runId != mirror.TaskId)
            {
                // Null marks the id as ambiguous. Once two different threads claim it, it is never
                // remapped again, even if a later entry claims it once more.
                if (remapped.TryGetValue(runId, out var claimedBy) && claimedBy != mirror.TaskId)
                {
                    // A run may correct its own mirror, but another thread already owns this id.
                    remapped[runId] = null;
                }
                else remapped[runId] = mirror.TaskId;
            }
            var planSteps = Property(mirror.Payload, "narration");
            // Only a narration with a plan array at stepNumber 0 marks its thread as managed.
            // Later steps of the same thread do not add it.
            if (Property(planSteps, "planSteps") is { ValueKind: JsonValueKind.Array }
                && Property(planSteps, "stepNumber") is { ValueKind: JsonValueKind.Number } number
                && number.TryGetInt32(out var currentStep)
                && currentStep == 0)
                managedTaskIds.Add(mirror.TaskId!);
        }

        var indexed = new Dictionary<string, Queue<int>>(StringComparer.Ordinal);
        void IndexMirror(string identity, int index)
        {
            if (!indexed.TryGetValue(identity, out var queue)) indexed[identity] = queue = new Queue<int>();
            queue.Enqueue(index);
        }
        var upgradedRows = new HashSet<int>();
        ConversationEntry? previous = null;
        string? clarificationThreadId = null;
        foreach (var entry in history)
        {
            // Only app_depth and app_domain clarifications arm folding. The marker lasts until the
            // next Message entry, which clears it whether or not that message is folded.
            if (entry.Kind == ConversationEntryKind.Event
                && ReadString(entry.Payload, "eventName") == "clarification_required")
            {
                var response = Property(entry.Payload, "response");
                var needsClarification = Property(response, "needsClarification") is { ValueKind: JsonValueKind.True };
                if (needsClarification
                    && ReadString(response, "clarificationKind") is "app_depth" or "app_domain")
                    clarificationThreadId = entry.TaskId;
            }

            var consumeAsClarificationAnswer = false;
            if (entry.Kind == ConversationEntryKind.Message)
            {
                // Folds the user's answer when it reappears, with the same typed text, as a new
                // message on a different managed thread right after the clarifying thread's
                // message. Attachments on either side, or any suppressUserMessage flag, keep both
                // rows visible.
                if (previous is not null
                    && clarificationThreadId is not null
                    && clarificationThreadId == previous.TaskId
                    && entry.TaskId != previous.TaskId
                    && entry.TaskId is not null
                    && managedTaskIds.Contains(entry.TaskId)
                    && Property(entry.Payload, "suppressUserMessage") is null
                    && HasNoAttachments(entry)
                    && HasNoAttachments(previous)
                    && UserMessageAsTyped(previous) == UserMessageAsTyped(entry))
                    consumeAsClarificationAnswer = true;
                previous = entry;
                clarificationThreadId = null;
            }
            if (consumeAsClarificationAnswer || !IsDisplayEntry(entry)) continue;
            if (Project(entry) is not { } display) continue;
            // Rewrites a mirrored run id to its real id so that identities built below match
            // across the mirror and the real run. An ambiguous (null) mapping leaves the id as it
            // is.
            if (Property(display.Metadata, "activity") is { } activity
                && ReadString(activity, "runId") is { } mirrorId
                && remapped.TryGetValue(mirrorId, out var realId)
                && realId is not null)
            {
                // JsonElement is read-only, so the metadata is edited through a JsonNode copy and
                // serialized back.
                var node = System.Text.Json.Nodes.JsonNode.Parse(display.Metadata!.Value.GetRawText())!;
                node["activity"]!["runId"] = realId;
                display = display with { Metadata = JsonSerializer.SerializeToElement(node) };
            }
            // The live managed stream already persisted the real tool event with full evidence.  Its
            // durable ClientEntry mirror has the real run id but no observation; do not let that
            // slug-local artifact split one lever round into bullet + 'managed shell' sediment.
            if (Property(display.Metadata, "activity") is { } mirroredActivity
                && entry.Kind == ConversationEntryKind.ClientEntry
                && display.Kind == "tool"
                && Property(mirroredActivity, "succeeded") is { ValueKind: JsonValueKind.True }
                && ReadString(mirroredActivity, "observation") is null
                && ReadString(mirroredActivity, "runId") is { } mirroredRunId
                && ReadString(mirroredActivity, "tool") is { } mirroredTool
                && ReadString(mirroredActivity, "command") is { } mirroredCommand
                && indexedApprovals.Contains(ApprovalMirrorIdentity(
                    mirroredRunId,
                    mirroredTool,
                    mirroredCommand,
                    Property(mirroredActivity, "files"))))
                continue;
            var identity = MirrorIdentity(display.Kind, display.Content, display.Metadata);
            if (identity is not null)
            {
                // Corrections must not overwrite an earlier sibling's stable id/timestamp.
                var consumed = false;
                // Only ClientEntry rows consume an identity indexed by an earlier Event. A
                // ClientEntry that comes before its Event is never matched and stays as its own
                // row.
                if (entry.Kind == ConversationEntryKind.ClientEntry && indexed.TryGetValue(identity, out var queue))
                    while (queue.TryDequeue(out var original))
                    {
                        // First match is consumed; any later emission of the same text is a sibling.
                        if (!upgradedRows.Add(original)) continue;
                        // Narration keeps the earlier row's id and timestamp but takes the
                        // client's text. A matched tool row is simply dropped.
                        if (display.Kind == "narration")
                            rows[original] = rows[original] with { Content = display.Content };
                        consumed = true;
                        break;
                    }
                if (consumed) continue;
                if (entry.Kind == ConversationEntryKind.Event)
                {
                    // rows.Count is the index this display is about to take at rows.Add below, so
                    // the queue stores its final position.
                    IndexMirror(identity, rows.Count);
                    // A later authoritative event may carry the richer transcript while its raw client
                    // sibling keeps the original shell summary.  Retain each concrete text only as an
                    // UPGRADE alias unless it arrives first: adding the later full text to its own
                    // identity queue would let the synthetic-ID correction consume it as a sibling and
                    // restore duplicate projection.
                    foreach (var variant in NarrationVariantIdentities(display.Kind, display.Metadata))
                        IndexMirror(variant, rows.Count);
                }
            }
            // Drops a user row that repeats the immediately preceding user row word for word. An
            // assistant row in between keeps both.
            if (display.Role == "user" && rows.Count > 0 && rows[^1] is { Role: "user" } prior
                && string.Equals(prior.Content, display.Content, StringComparison.Ordinal))
                continue;
            rows.Add(display);
        }
        return rows;
    }

    /// <summary>Stable duplicate key for a mirrored tool observation.</summary>
    internal static string? ToolIdentity(JsonElement? metadata)
    {
        if (Property(metadata, "activity") is not { } activity
            || ReadString(activity, "tool") is not { } tool
            || ReadString(activity, "observation") is not { Length: > 0 } observation)
            return null;
        // Serializing as an array gives an unambiguous key when parts contain separators. A
        // missing runId becomes an empty string, so unbound observations of the same tool and text
        // share one key.
        return JsonSerializer.Serialize(new[]
        {
            ReadString(activity, "runId") ?? string.Empty,
            tool,
            observation,
        });
    }

    /// <summary>Stable duplicate key for a mirrored narration. Tool rows remain observation-specific.</summary>
    internal static string? MirrorIdentity(string kind, string content, JsonElement? metadata)
    {
        // A tool row without a non-empty observation gets no identity and is never deduplicated
        // here.
        if (kind == "tool") return ToolIdentity(metadata);
        // Display shape is part of the identity: rationale/action narration reuses one eventType,
        // and its distinct shells must not collapse into one FIFO key.
        if (kind != "narration"
            || (ReadString(Property(metadata, "narration"), "eventType")
                ?? ReadString(Property(metadata, "activity"), "eventType")) is not { } eventType)
            return null;
        return JsonSerializer.Serialize(new[] { "narration", eventType, content });
    }

    /// <summary>
    /// Secondary identities for a single narration. The compact display shell can become a full
    /// transcript line at persistence, or classification facets/rationale can append to it.
    /// Only retain isolated candidates for sequence upgrades — never self-consume a row with
    /// several concrete candidates (notably a conclusion's work/result/next facets).
    /// </summary>
    internal static IEnumerable<string> NarrationVariantIdentities(string kind, JsonElement? metadata)
    {
        if (kind != "narration") yield break;
        var narration = Property(metadata, "narration");
        var technical = ReadString(narration, "content");
        if (technical is null) yield break;
        if (MirrorIdentity(kind, technical, metadata) is { } technicalIdentity)
            yield return technicalIdentity;
        var detail = (ReadString(Property(metadata, "rationale"), "summary")
                      ?? ReadString(narration, "rationale"))?.Trim();
        // Only retain an isolated narration's combined technical+rationale alias; a conclusion
        // gets no concatenated candidate.
        if (!string.IsNullOrWhiteSpace(detail) && ReadString(narration, "eventType") is not "conclusion"
            && MirrorIdentity(kind, string.Join(' ',
                new[] { technical.Trim(), detail.Trim() }.Where(s => s.Length > 0)), metadata) is { } detailedIdentity)
            yield return detailedIdentity;
    }

    /// <summary>
    /// A missing attachments property counts as none. A non-array value, or a non-empty array,
    /// counts as having attachments.
    /// </summary>
    private static bool HasNoAttachments(ConversationEntry entry) =>
        Property(entry.Payload, "attachments") is not { } attachments
        || (attachments.ValueKind == JsonValueKind.Array && attachments.GetArrayLength() == 0);

    /// <summary>
    /// Actor approval has this exact full shape; the managed client's shorter description must not
    /// create a second plain-text sediment row after a restart/refresh.
    /// </summary>
    private static string ApprovalMirrorIdentity(string run, string tool, string command, JsonElement? targets) =>
        JsonSerializer.Serialize(new
        {
            run,
            tool,
            command,
            targets = targets is { ValueKind: JsonValueKind.Array } value
                ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()).ToArray()
                : [],
        });

    private static bool IsDisplayEntry(ConversationEntry entry) => entry.Kind is
        ConversationEntryKind.Message or
        ConversationEntryKind.UserMessage or
        ConversationEntryKind.AssistantMessage or
        ConversationEntryKind.Step or
        ConversationEntryKind.Event or
        ConversationEntryKind.ClientEntry;

    internal static ConversationDisplayEntry? Project(ConversationEntry entry)
    {
        if (entry.Kind is ConversationEntryKind.Message or ConversationEntryKind.UserMessage
            && Property(entry.Payload, "suppressUserMessage") is { ValueKind: JsonValueKind.True })
            // Internal attachment pointers may be persisted for the lever message waterfall, but
            // they must never become visible native transcript rows.
            return null;
        var payload = entry.Kind == ConversationEntryKind.ClientEntry ? entry.Payload : null;
        // Only ClientEntry payloads supply id, at, metadata and kind. Every other kind falls back
        // to the log-based id and the entry time in round-trip format.
        var id = ReadString(payload, "id") ?? $"log-{entry.EntryId}";
        var timestamp = ReadString(payload, "at") ?? entry.AtUtc.ToString("O");
        var role = entry.Role.Equals("user", StringComparison.OrdinalIgnoreCase) ? "user" : "assistant";
        var metadata = entry.Kind == ConversationEntryKind.Event
            ? null
            : payload is { ValueKind: JsonValueKind.Object } p && p.TryGetProperty("metadata", out var value)
                ? value.Clone() : (JsonElement?)null;
        if (entry.Kind == ConversationEntryKind.Event)
        {
            // Only user-visible event classifications project as displayed rows; the rest stay
            // audit-only and never render as assistant messages.
            if (EventShown(entry) is not { } shown)
                return null;
            var (kind, content, projectedMetadata) = shown;
            var narrationPayload = Property(entry.Payload, "narration");
            var narrationStepNumber = Property(narrationPayload, "stepNumber");
            // Step-shaped narration keeps the timestamp carried in its payload so the step stays
            // in place on later reads. Other events use the entry time.
            var stableSystemStep = narrationStepNumber is { ValueKind: JsonValueKind.Number }
                || ReadString(narrationPayload, "stepState") is not null
                || Property(narrationPayload, "planSteps") is { ValueKind: JsonValueKind.Array };
            return new ConversationDisplayEntry(entry.EntryId, "assistant", content, id, kind,
                stableSystemStep ? ReadString(narrationPayload, "timestamp") ?? timestamp : timestamp, projectedMetadata);
        }
        var typed = entry.Kind is ConversationEntryKind.Message or ConversationEntryKind.UserMessage
            // Managed intent text may carry short-lived execution context (including an absolute
            // worktree path); display/evidence projections must show only the user's original words.
            ? UserMessageAsTyped(entry)
            : entry.Content;
        return new ConversationDisplayEntry(entry.EntryId, role, typed, id,
            ReadString(payload, "kind") ?? "message", timestamp,
            metadata);
    }

    /// <summary>
    /// Classification and payload for an Event entry, or null when the Event must stay audit-only.
    /// A narration event shows with its text and `Metadata.narration` (stepNumber for the console).
    /// A tool-activity event shows as a tool row with the command, tool name, and resolved
    /// paths. Rationale events show as assistant text rows with the rationale payload.
    /// </summary>
    internal static (string Kind, string Content, JsonElement? Metadata)? EventShown(ConversationEntry entry)
    {
        if (entry.Payload is not { ValueKind: JsonValueKind.Object } payload)
            return null;
        var eventName = ReadString(payload, "eventName") ?? string.Empty;
        // A systemStep check comes before every other event shape, so its eventName is never
        // examined.
        if (Property(payload, "systemStep") is { ValueKind: JsonValueKind.Object } systemStep)
        {
            // A finished durable system step is itself the complete presentation row.  Any incoming
            // eventType is deliberately ignored here.
            var metadata = JsonSerializer.SerializeToElement(new
            {
                runId = entry.TaskId,
                activity = new
                {
                    stepNumber = ReadNumber(systemStep, "stepNumber"),
                    stepCount = ReadNumber(systemStep, "stepCount"),
                    stepId = ReadAny(systemStep, "id"),
                    kind = ReadAny(systemStep, "kind"),
                    outcome = ReadAny(systemStep, "outcome"),
                    subject = ReadAny(systemStep, "subject"),
                    detail = ReadAny(systemStep, "detail"),
                    file = ReadAny(systemStep, "file"),
                    linesAdded = ReadNumber(systemStep, "linesAdded"),
                    linesRemoved = ReadNumber(systemStep, "linesRemoved"),
                    diff = ReadAny(systemStep, "diff"),
                },
            });
            return ("tool", string.Empty, metadata);
        }
        // A per-tool Start is not shown; its Succeeded receipt owns the row.
        if (eventName == "investigation_tool_started")
            return null;
        if (ReadString(payload, "type") == "tool_activity"
            || eventName == "read_only_investigation"
            || Property(payload, "commandExecution") is { ValueKind: JsonValueKind.Object }
            || Property(payload, "actionResult") is { ValueKind: JsonValueKind.Object })
        {
            var status = Property(payload, "statusEvent");
            var message = ReadString(status, "message") ?? string.Empty;
            var toolName = Property(status, "metadata") is { ValueKind: JsonValueKind.Object } statusMetadata
                ? ReadString(statusMetadata, "toolName")
                : null;
            var files = Property(payload, "files") is { ValueKind: JsonValueKind.Array } paths
                ? paths.EnumerateArray().Where(file => file.ValueKind == JsonValueKind.String).Select(file => file.GetString()!).ToArray()
                : [];
            var metadata = JsonSerializer.SerializeToElement(new
            {
                activity = new
                {
                    eventType = string.IsNullOrEmpty(eventName) ? "read_only_investigation" : eventName,
                    tool = toolName,
                    command = message,
                    observation = ReadString(payload, "message"),
                    files,
                    // Full identity of THIS tool step, exactly as the live stream composed it: two
                    // consecutive writes to one file must not collapse into a single disk record.
                    runId = entry.TaskId,
                    // Bound to the per-tool Start item → inline expandable body.
                    stepId = ReadString(status, "stepId"),
                },
            });
            return ("tool", message, metadata);
        }
        if (eventName.StartsWith("interjection_", StringComparison.Ordinal))
        {
            // Steering/stop/queue provenance between the user's words and the lever's answer
            // (kind interjection → compact note row).
            var action = eventName["interjection_".Length..] switch
            {
                "noted" => "noted",
                "steered" => "steered",
                "answer" or "answered" => "answered",
                "stopped" => "stopped",
                "queued" => "queued",
                "reordered" => "reordered",
                _ => null,
            };
            // An unknown interjection suffix stays audit-only instead of showing as a blank note.
            return action is null ? null :
                ("interjection", entry.Content, JsonSerializer.SerializeToElement(new { action }));
        }
        if (Property(payload, "narration") is { ValueKind: JsonValueKind.Object } narration)
        {
            // A genuinely empty emission that carries no narration shape either (no content and
            // no stepNumber/stepState/planSteps) is not shown.
            var narrationText = ReadString(narration, "content") ?? entry.Content;
            if (string.IsNullOrWhiteSpace(narrationText)
                && ReadString(narration, "stepState") is null
                && Property(narration, "stepNumber") is not { ValueKind: JsonValueKind.Number }
                && Property(narration, "planSteps") is not { ValueKind: JsonValueKind.Array })
                return null;
            // A task-bound narration carries its thread into the metadata.  Global lever receipts
            // stay context-bound (no taskId).
            if (entry.TaskId is null)
                return ("narration", narrationText, payload.Clone());
            // The event payload is copied with narration.taskId set to the thread id. This relies
            // on narration being an object, which was checked above.
            var node = System.Text.Json.Nodes.JsonNode.Parse(payload.GetRawText())!;
            node["narration"]!["taskId"] = entry.TaskId;
            return ("narration", narrationText, JsonSerializer.SerializeToElement(node));
        }
        if (Property(payload, "rationale") is { ValueKind: JsonValueKind.Object })
        {
            // Text + Metadata so the copy message, attach-as-context and search all see the
            // rationale content.
            if (string.IsNullOrWhiteSpace(entry.Content)) return null;
            return ("rationale", entry.Content, payload.Clone());
        }
        return null;
    }

    private static JsonElement? Property(JsonElement? payload, string name) =>
        payload is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(name, out var property)
            ? property
            : null;

    internal static string UserMessageAsTyped(ConversationEntry entry) =>
        ReadString(entry.Payload, "typedMessage") ?? TypedMessage(entry.Content);

    /// <summary>
    /// Pulls the user's words out of the wrapper. A message that contains the separator itself is
    /// still cut at the last one, so for "...says: \"a \"b\"\"\n..." the result is a \"b\". Content
    /// without the full wrapper, or with nothing between the separators, is returned as is.
    /// </summary>
    internal static string TypedMessage(string content)
    {
        // Preserve nested quotes by locating the controller's last fixed trailer separator.
        if (!content.StartsWith(WrapperStart, StringComparison.Ordinal) ||
            !content.EndsWith(WrapperEnd, StringComparison.Ordinal))
            return content;
        var start = content.LastIndexOf(WrapperMessageStart, StringComparison.Ordinal);
        // The separator must sit after the opening header; a match inside the header means the
        // content is not wrapped.
        if (start < WrapperStart.Length) return content;
        start += WrapperMessageStart.Length;
        var length = content.Length - WrapperEnd.Length - start;
        return length > 0 ? content[start..(start + length)] : content;
    }

    private static int? ReadNumber(JsonElement value, string name)
    {
        foreach (var property in value.EnumerateObject())
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase) &&
                property.Value.ValueKind == JsonValueKind.Number &&
                property.Value.TryGetInt32(out var number))
                return number;
        return null;
    }

    private static string? ReadAny(JsonElement value, string name)
    {
        foreach (var property in value.EnumerateObject())
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase) &&
                property.Value.ValueKind == JsonValueKind.String)
                return property.Value.GetString();
        return null;
    }

    private static string? ReadString(JsonElement? payload, string propertyName)
    {
        if (payload is { ValueKind: JsonValueKind.Object } value &&
            value.TryGetProperty(propertyName, out var property) &&
            property.ValueKind == JsonValueKind.String)
            return property.GetString();
        return null;
    }
}
