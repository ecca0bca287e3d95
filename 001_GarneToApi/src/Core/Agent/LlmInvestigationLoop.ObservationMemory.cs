using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Core.Agent.Compression;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Memory;

namespace GarneTo.Api.Core.Agent;

public sealed partial class LlmInvestigationLoop : ILlmInvestigationLoop, IContextProvider, IInvestigationReadDispatcher
{
    private static bool TryGetSuccessfulReadFilePath(string observation, out string? path)
    {
        path = null;
        // The cheap prefix check avoids parsing observations that cannot be a JSON object.
        if (
            string.IsNullOrWhiteSpace(observation)
            || observation.Length < 2
            || observation[0] != '{'
        )
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(observation);
            var root = document.RootElement;
            if (
                !root.TryGetProperty("tool", out var tool)
                || !string.Equals(tool.GetString(), "read_file", StringComparison.OrdinalIgnoreCase)
            )
            {
                return false;
            }
            if (
                !root.TryGetProperty("succeeded", out var succeeded)
                || succeeded.ValueKind != JsonValueKind.True
            )
            {
                return false;
            }
            if (
                root.TryGetProperty("output", out var output)
                && output.ValueKind == JsonValueKind.Object
                && output.TryGetProperty("path", out var pathProperty)
                && output.TryGetProperty("content", out var contentProperty)
                && !string.IsNullOrWhiteSpace(contentProperty.GetString())
            )
            {
                path = pathProperty.GetString();
                return !string.IsNullOrWhiteSpace(path);
            }
        }
        catch (JsonException) { }
        return false;
    }

    /// <summary>
    /// Condenses older tool observations into one line: how often each tool ran, how
    /// many calls succeeded or failed, and the first few files they touched.
    /// </summary>
    private static string SummarizeOlderObservations(IReadOnlyList<string> observations)
    {
        if (observations.Count == 0)
        {
            // No observations means no summary line at all, not an empty bracket.
            return string.Empty;
        }
        var toolCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var succeededCount = 0;
        var failedCount = 0;
        var touchedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var observation in observations)
        {
            try
            {
                using var document = JsonDocument.Parse(observation);
                var root = document.RootElement;
                // A missing or null tool name is bucketed as "unknown".
                var tool = root.TryGetProperty("tool", out var toolProperty)
                    ? toolProperty.GetString() ?? "unknown"
                    : "unknown";
                toolCounts.TryGetValue(tool, out var count);
                toolCounts[tool] = count + 1;
                if (
                    root.TryGetProperty("succeeded", out var succeeded)
                    && succeeded.ValueKind == JsonValueKind.True
                )
                {
                    succeededCount++;
                }
                else
                {
                    failedCount++;
                }
                if (root.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.Object)
                {
                    if (output.TryGetProperty("path", out var pathProperty) && pathProperty.ValueKind == JsonValueKind.String)
                    {
                        var path = pathProperty.GetString();
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            touchedPaths.Add(path);
                        }
                    }
                    if (output.TryGetProperty("files", out var filesProperty) && filesProperty.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var file in filesProperty.EnumerateArray())
                        {
                            if (file.ValueKind != JsonValueKind.String)
                            {
                                continue;
                            }
                            var filePath = file.GetString();
                            if (!string.IsNullOrWhiteSpace(filePath))
                            {
                                touchedPaths.Add(filePath);
                            }
                        }
                    }
                }
            }
            catch { }
        }
        var tools = string.Join(", ", toolCounts.Select(kvp => $"{kvp.Key}:{kvp.Value}"));
        // Lists at most five paths. With eight touched paths this prints five and then "... (+3
        // more)".
        var files = touchedPaths.Count > 0
            ? ", files: [" + string.Join(", ", touchedPaths.Take(5))
                + (touchedPaths.Count > 5 ? $"... (+{touchedPaths.Count - 5} more)" : "") + "]"
            : "";
        return $"[EARLIER OBSERVATIONS: {tools} (succeeded:{succeededCount}, failed:{failedCount}){files}]";
    }

    /// <summary>
    /// A task is "answer-in-chat" — no workspace change expected — when its objective
    /// asks for the answer to be given in the chat.
    /// </summary>
    internal static bool IsAnswerInChatObjective(string objective)
    {
        var normalized = objective ?? string.Empty;
        // A null objective is treated as empty and never counts as answer-in-chat.
        return !string.IsNullOrWhiteSpace(normalized)
            && AnswerInChatObjectivePattern.IsMatch(normalized);
    }

    internal static bool IsUnderspecifiedObjective(string objective)
    {
        var trimmed = (objective ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            // An empty objective is not treated as underspecified.
            return false;
        }
        // Anything carrying a concrete anchor — a path, an extension, a code symbol — is a
        // legitimate investigation target, even when phrased as an open-ended question.
        if (
            trimmed.Contains('/', StringComparison.Ordinal)
            || trimmed.Contains('\\', StringComparison.Ordinal)
            || trimmed.Contains('"', StringComparison.Ordinal)
            || trimmed.Contains('`', StringComparison.Ordinal)
            || Regex.IsMatch(trimmed, @"\.[A-Za-z]{1,4}\b")
            || CamelOrPascalSymbolPattern.IsMatch(trimmed)
            || SpecClausePattern.IsMatch(trimmed.ToLowerInvariant())
        )
        {
            return false;
        }
        // Lower-cased before matching, as for the spec clause check above.
        return BareBugReportPattern.IsMatch(trimmed.ToLowerInvariant());
    }
    internal static List<ClarificationOption> TryParseClarificationOptions(
        JsonElement decision,
        out bool allowOther
    )
    {
        allowOther = false;
        var parsed = new List<ClarificationOption>();
        if (
            decision.ValueKind != JsonValueKind.Object
            || !decision.TryGetProperty("options", out var optionsProperty)
            || optionsProperty.ValueKind != JsonValueKind.Array
        )
        {
            return parsed;
        }
        foreach (var option in optionsProperty.EnumerateArray())
        {
            // A bare string option uses the same text as both label and value.
            if (option.ValueKind == JsonValueKind.String)
            {
                var plain = option.GetString();
                if (!string.IsNullOrWhiteSpace(plain))
                {
                    parsed.Add(new ClarificationOption(plain, plain));
                }
                continue;
            }
            if (option.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var label = option.TryGetProperty("label", out var labelProperty)
                && labelProperty.ValueKind == JsonValueKind.String
                ? labelProperty.GetString()
                : null;
            var value = option.TryGetProperty("value", out var valueProperty)
                && valueProperty.ValueKind == JsonValueKind.String
                ? valueProperty.GetString()
                : null;
            var description = option.TryGetProperty("description", out var descriptionProperty)
                && descriptionProperty.ValueKind == JsonValueKind.String
                ? descriptionProperty.GetString()
                : null;
            // Either a label or a value is enough for a renderable pill; each falls back
            // to the other.
            var resolvedLabel = !string.IsNullOrWhiteSpace(label) ? label : value;
            var resolvedValue = !string.IsNullOrWhiteSpace(value) ? value : label;
            if (!string.IsNullOrWhiteSpace(resolvedLabel) && !string.IsNullOrWhiteSpace(resolvedValue))
            {
                parsed.Add(new ClarificationOption(
                    resolvedLabel!,
                    resolvedValue!,
                    string.IsNullOrWhiteSpace(description) ? null : description
                ));
            }
        }
        // With no usable options, allowOther stays false whatever the decision says.
        if (parsed.Count > 0)
        {
            // allow_other only means something when there is at least one option.
            allowOther = !decision.TryGetProperty("allow_other", out var allowOtherProperty) ||
                !(allowOtherProperty.ValueKind == JsonValueKind.False);
        }
        return parsed;
    }
    private static string BuildForcedClarificationQuestion(LlmInvestigationRequest request, IReadOnlyCollection<string> visitedPaths)
    {
        var objective = (request.Objective ?? string.Empty).Trim();
        // Repeat paths are collapsed case-insensitively and at most five are listed, in visit
        // order.
        var explored = visitedPaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .ToArray();
        var message = new StringBuilder();
        message.Append("I could not pin down what to change from \"")
            .Append(objective.Length > 120 ? objective[..120] + "…" : objective)
            .Append("\", and I kept going over the same ground.");
        if (explored.Length > 0)
        {
            message.Append(" These are the files I looked at:");
            foreach (var path in explored)
            {
                message.Append("\n- ").Append(path);
            }
            message.Append("\n\nWhich of these did you mean, or is it somewhere I have not looked?");
        }
        else
        {
            message.Append(" I could not find anything in this repository matching it. Can you point me at the file or area you have in mind?");
        }
        return message.ToString();
    }
    /// <summary>
    /// Returns the line range of a range that an earlier successful call already
    /// delivered, and that the PROPOSED call would cover again — or null when the
    /// proposed call would deliver new lines. A range counts as already covered when
    /// an earlier delivery spans the whole proposed window, whatever moved the
    /// proposed window: a formatter parameter is not new information, but neither is
    /// an offset/limit that merely shifts the same lines.
    /// </summary>
    internal static string? TryFindDeliveredRange(
        IReadOnlyDictionary<string, List<(int Start, int End)>> delivered,
        string path,
        int offset,
        int limit
    )
    {
        // A non-positive limit asks for no lines, so nothing can count as a repeat. Paths are
        // normalized the same way as when the range was recorded.
        if (limit <= 0 || !delivered.TryGetValue(NormalizeReadPathKey(path), out var ranges))
        {
            return null;
        }
        var proposedStart = Math.Max(1, offset);
        // Inclusive end of the proposed window.
        var proposedEnd = proposedStart + limit - 1;
        foreach (var range in ranges)
        {
            // Only a single earlier range that covers the whole window counts. Two adjacent ranges
            // that together cover it do not merge, so such a read is let through.
            if (range.Start <= proposedStart && range.End >= proposedEnd)
            {
                return $"lines {range.Start}-{range.End}";
            }
        }
        return null;
    }

    /// <summary>
    /// Records the range a read delivered, as the inclusive interval of lines it carried —
    /// the request's start, through the numbered lines actually returned. Callers pass the
    /// returned-line count, so a clamped or empty delivery records only what it carried and
    /// a read that returned nothing records nothing.
    /// </summary>
    internal static void RecordDeliveredRange(
        Dictionary<string, List<(int Start, int End)>> delivered,
        string path,
        int offset,
        int returnedLines
    )
    {
        // Nothing is recorded for an empty delivery, so a later read of the same window is not
        // blocked.
        if (returnedLines <= 0)
        {
            return;
        }
        var normalized = NormalizeReadPathKey(path);
        if (!delivered.TryGetValue(normalized, out var ranges))
        {
            ranges = [];
            delivered[normalized] = ranges;
        }
        var start = Math.Max(1, offset);
        // Offset 10 with 5 returned lines records 10-14. The same inclusive convention as
        // TryFindDeliveredRange keeps the two comparable.
        ranges.Add((start, start + returnedLines - 1));
    }

    private static string NormalizeReadPathKey(string path)
    {
        // Forward slashes and no leading "./" so "src/a.cs" and ".\src\a.cs" compare
        // equal; otherwise a model that reformats its own path slips the guard.
        return path.Replace('\\', '/').Trim().TrimStart('.', '/');
    }
    /// <summary>
    /// Distinctive path segments of a URL, most distinctive (longest) first: the
    /// controller and action tokens that survive even when every /api/ prefix matches.
    /// </summary>
    internal static IReadOnlyList<string> ExtractDistinctiveRouteSegments(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return Array.Empty<string>();
        }
        var trimmed = url.Trim();
        // Drop the scheme and authority so they can't masquerade as path segments.
        var authority = trimmed.IndexOf("://", StringComparison.Ordinal);
        if (authority >= 0)
        {
            var afterAuthority = trimmed[(authority + 3)..];
            var pathStart = afterAuthority.IndexOf('/');
            trimmed = pathStart < 0 ? string.Empty : afterAuthority[pathStart..];
        }
        // Strip any query string or fragment before segmenting.
        var queryOrFragment = trimmed.IndexOfAny(['?', '#']);
        if (queryOrFragment >= 0)
        {
            trimmed = trimmed[..queryOrFragment];
        }
        var segments = new List<string>();
        foreach (var raw in trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var segment = raw.Trim('`', '"', '\'', ' ');
            // Segments shorter than three characters are dropped as too generic to locate a
            // handler.
            if (segment.Length < 3)
            {
                continue;
            }
            if (IsRouteParameterSegment(segment))
            {
                continue;
            }
            if (UbiquitousRouteSegments.Contains(segment))
            {
                continue;
            }
            // Template/interpolation noise that is not a real route literal.
            if (segment.Contains('{') || segment.Contains('$') || segment.Contains(':'))
            {
                continue;
            }
            // Duplicates are dropped case-insensitively, keeping the first spelling seen.
            if (!segments.Contains(segment, StringComparer.OrdinalIgnoreCase))
            {
                segments.Add(segment);
            }
        }
        // Longest first: an action name outranks a controller that appears everywhere.
        segments.Sort((left, right) => right.Length.CompareTo(left.Length));
        return segments;
    }
    private static bool IsRouteParameterSegment(string segment)
    {
        // The caller guarantees a segment of at least three characters, so indexing [0] is in
        // range.
        if (segment[0] is ':' or '<' or '{')
        {
            return true;
        }
        // All-digit segments and GUIDs are treated as concrete parameter values, not route
        // literals.
        return segment.All(char.IsDigit) || Guid.TryParse(segment, out _);
    }
    /// <summary>
    /// The workspace as far as memory is concerned: two different worktrees must never
    /// share findings. Normalized so the same checkout hashes identically across drive-
    /// letter case and trailing separators.
    /// </summary>
    internal static string WorkspaceMemoryKey(string? workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            // All calls without a workspace share this one key.
            return "no-workspace";
        }
        var normalized = workspaceRoot.Replace('\\', '/').TrimEnd('/').ToLowerInvariant();
        // The first 12 hex characters (48 bits) of SHA-256 over the lower-cased path with forward
        // slashes and no trailing slash. "C:\Repo\" and "c:/repo" give the same key.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(normalized)))[..12];
    }

    private async Task<IReadOnlyList<string>> RecallArchivedObservationsAsync(
        LlmInvestigationRequest request,
        string? workspaceRoot,
        CancellationToken cancellationToken
    )
    {
        if (_archiveStore is null || string.IsNullOrWhiteSpace(request.SessionId))
        {
            return [];
        }
        try
        {
            var checkpoint = _checkpointStore.TryGetLatest(request.SessionId, workspaceRoot);
            // Recall is only attempted when the latest checkpoint names a non-empty archive id.
            if (checkpoint?.ArchiveId is not { Length: > 0 } archiveId)
            {
                return [];
            }
            // Once distilled knowledge exists for the checkpoint, raw archived observations are
            // not recalled alongside it.
            if (checkpoint.DistilledKnowledge is { IsEmpty: false })
            {
                return [];
            }
            var archive = await _archiveStore
                .TryLoadAsync(archiveId, cancellationToken)
                .ConfigureAwait(false);
            // Selects at most 8 observations within a 4000-character budget.
            var recall = ArchivedObservationSelector.Select(archive, MaxRecalledArchivedObservations, MaxRecalledArchiveChars);
            // Logs only when the archive held something to consider, so runs with an empty archive
            // stay quiet.
            if (recall.Selected > 0 || recall.Considered > 0)
            {
                _logger.LogInformation(
                    "Recalled archived observations from a compacted pass. archiveId={ArchiveId} considered={Considered} selected={Selected} skippedFileReads={SkippedFileReads} skippedFailed={SkippedFailed} taskId={TaskId}",
                    archiveId,
                    recall.Considered,
                    recall.Selected,
                    recall.SkippedFileReads,
                    recall.SkippedFailed,
                    request.TaskId
                );
            }
            return recall.Observations;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Archived observations could not be recalled. taskId={TaskId}",
                request.TaskId
            );
            return [];
        }
    }

    private bool KeepOrForget(string workspaceRoot, AgentMemoryFact fact)
    {
        // Facts recorded without a source hash cannot be checked against the disk, so they are
        // always kept.
        if (string.IsNullOrEmpty(fact.SourceFileHash))
        {
            return true;
        }
        // We know what the file looked like. Only trust a finding whose file is
        // byte-for-byte the same now.
        var currentHash = TryHashWorkspaceFile(workspaceRoot, fact.SourceFile!);
        // A missing current hash (file gone or unreadable) drops the fact from recall without
        // evicting it; only a hash that exists and differs evicts. A matching hash keeps it.
        if (currentHash is null || string.Equals(fact.SourceFileHash, currentHash, StringComparison.Ordinal))
        {
            return currentHash is not null;
        }
        _memoryService!.Evict(fact.Key);
        _logger.LogDebug(
            "Forgot a finding whose file has changed. path={Path} key={Key}",
            fact.SourceFile,
            fact.Key
        );
        return false;
    }

    private IReadOnlyList<string> RecallEstablishedFacts(string workspaceRoot, string currentTaskId)
    {
        try
        {
            // The key prefix includes the hashed workspace, so facts from other worktrees never
            // match.
            var facts = _memoryService!.Query(new AgentMemoryQuery
            {
                Key = "investigation:" + WorkspaceMemoryKey(workspaceRoot) + ":",
                MaxResults = MaxRecalledFacts,
                MinConfidence = 0.5,
            });
            var lines = facts
                .Where(fact => !fact.Key.Contains(":" + currentTaskId + ":", StringComparison.Ordinal))
                .Where(fact => !string.IsNullOrWhiteSpace(fact.SourceFile))
                .Where(fact => KeepOrForget(workspaceRoot, fact))
                .GroupBy(fact => fact.SourceFile!, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(fact => fact.LastAccessedAt).First())
                .Select(fact => $"- {fact.SourceFile} — established earlier via {fact.SourceTool}: {TruncateObservation(fact.EvidenceSnippet, 240)}")
                .ToArray();
            if (lines.Length > 0)
            {
                _logger.LogInformation(
                    "Recalled established facts for this workspace. count={Count} workspace={Workspace}",
                    lines.Length,
                    workspaceRoot
                );
            }
            return lines;
        }
        catch (Exception exception)
        {
            // Recall is advisory. A broken store must not take the task's reads down.
            _logger.LogWarning(exception, "Could not recall established facts; continuing without them.");
            return [];
        }
    }
    /// <summary>
    /// The line count a read result is GUARANTEED to have put in front of the model.
    /// Normally equal to returnedLines. But content longer than the excerpt budget is
    /// cut off before it reaches the transcript, so the count is capped at the lines
    /// that begin within that budget, and never drops below one.
    /// </summary>
    internal static int GuaranteedVisibleLineCount(string observation)
    {
        var returned = ExtractReturnedLineCount(observation);
        // A zero or negative count is passed through unchanged, so callers never record a range
        // for a read that carried nothing.
        if (returned <= 0 || string.IsNullOrWhiteSpace(observation))
        {
            return returned;
        }
        try
        {
            using var document = JsonDocument.Parse(observation);
            if (
                !document.RootElement.TryGetProperty("output", out var output)
                || output.ValueKind != JsonValueKind.Object
                || !output.TryGetProperty("content", out var contentProperty)
            )
            {
                return returned;
            }
            var content = contentProperty.GetString();
            if (content is null || content.Length == 0)
            {
                return returned;
            }
            if (content.Length <= SummarizedCodeExcerptChars)
            {
                return returned;
            }
            // Counts the lines that begin inside the excerpt budget: a prefix with two newlines
            // holds the start of three lines. The clamp keeps the count between one and the
            // reported returnedLines.
            var fullyVisible = content[..SummarizedCodeExcerptChars].Count(character => character == '\n') + 1;
            return Math.Clamp(fullyVisible, 1, returned);
        }
        catch (JsonException)
        {
            return returned;
        }
    }
    internal static int ExtractReturnedLineCount(string observation)
    {
        if (string.IsNullOrWhiteSpace(observation))
        {
            return 0;
        }
        try
        {
            using var document = JsonDocument.Parse(observation);
            return document.RootElement.TryGetProperty("output", out var output)
                && output.ValueKind == JsonValueKind.Object
                && output.TryGetProperty("returnedLines", out var lines)
                && lines.TryGetInt32(out var count)
                    ? count
                    : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }
    /// <summary>
    /// Builds a deduplication cache key for investigation tools that are safe to
    /// return from session memory within the same loop.
    /// </summary>
    private static string? BuildToolCacheKey(string toolName, JsonElement arguments) =>
        toolName.ToLowerInvariant() switch
        {
            "read_file" =>
                $"read_file:{GetString(arguments, "path", required: false)}:{GetInt(arguments, "offset", defaultValue: 1)}:{GetInt(arguments, "limit", defaultValue: DefaultReadFileLines)}",
            "get_file_summary" => $"get_file_summary:{GetString(arguments, "path", required: false)}",
            "get_symbols" =>
                $"get_symbols:{GetString(arguments, "path", required: false)}:{GetString(arguments, "query", required: false)}",
            "find_route_handler" =>
                $"find_route_handler:{GetString(arguments, "url", required: false)}",
            "find_declaration" =>
                $"find_declaration:{GetString(arguments, "symbol", required: false)}",
            "find_references" =>
                $"find_references:{GetString(arguments, "symbol", required: false)}",
            "list_files" =>
                $"list_files:{GetString(arguments, "path", required: false)}:{GetBoolean(arguments, "recursive", defaultValue: false)}",
            "search_files" =>
                $"search_files:{GetString(arguments, "pattern", required: false)}:{GetString(arguments, "path", required: false)}:{GetBoolean(arguments, "recursive", defaultValue: true)}",
            _ => null,
        };

    /// <summary>
    /// File contents this request already carries in its own investigation context,
    /// keyed by normalized path. A read the gather phase seeded into the prompt is
    /// content the model already received — reopening it spends a pass without adding a
    /// byte. Only sections that start at the top of the file count.
    /// </summary>
    private static Dictionary<string, string> BuildCarriedFileContents(
        IReadOnlyList<CodeContextSection> sections)
    {
        var contents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var section in sections)
        {
            var path = NormalizePath(section.Path);
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(section.Content))
            {
                continue;
            }
            // A section that starts past line 1 is only a slice of the file, not its
            // beginning.
            if (section.StartLine is > 1)
            {
                continue;
            }
            // One path can be seeded more than once. Keep the longest copy, or two
            // overlapping sections of one file shadow each other depending on order.
            if (!contents.TryGetValue(path, out var previous)
                || previous.Length < section.Content.Length)
            {
                contents[path] = section.Content;
            }
        }
        return contents;
    }

    /// <summary>
    /// Answers a read from a file the request already carries, when the carried copy
    /// still matches what is on disk and the window starts within it. Returns null
    /// otherwise, so the caller reads the file normally — a stale or out-of-range copy
    /// is never a reason to return nothing.
    /// </summary>
    private ToolExecutionObservation? TryServeReadWindowFromCarriedFile(
        string workspaceRoot,
        IReadOnlyDictionary<string, string> carriedFiles,
        JsonElement arguments
    )
    {
        var requested = NormalizePath(GetString(arguments, "path", required: false) ?? string.Empty);
        if (string.IsNullOrWhiteSpace(requested) || !carriedFiles.TryGetValue(requested, out var carried))
        {
            return null;
        }
        // Compares the carried text's hash with the file on disk; any difference, including a
        // missing file, falls back to a normal read rather than serving stale lines.
        if (!string.Equals(HashText(carried), TryHashWorkspaceFile(workspaceRoot, requested), StringComparison.Ordinal))
        {
            return null;
        }
        // Offset and limit are raised to at least 1 before the window is cut.
        var offset = Math.Max(1, GetInt(arguments, "offset", defaultValue: 1));
        var limit = Math.Max(1, GetInt(arguments, "limit", defaultValue: DefaultReadFileLines));
        var lines = carried.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        // The carried copy holds at most the seeded lines. A window that starts past
        // them says nothing about the file, and answering it as past the end would
        // state a falsehood about a file that may have more lines.
        if (offset > lines.Length)
        {
            return null;
        }
        var window = lines.Skip(offset - 1).Take(limit).ToArray();
        // Whether the window reached the last carried line. With 10 carried lines, offset 8 and
        // limit 5 give a 3-line window, 7+3 >= 10, so truncated is false.
        var exhausted = offset - 1 + window.Length >= lines.Length;
        return new ToolExecutionObservation(
            true,
            BuildToolObservation(
                "read_file",
                true,
                $"Reused lines {offset}-{offset + window.Length - 1} of {requested} from context already gathered — the file was not reopened.",
                new
                {
                    path = requested,
                    content = string.Join("\n", window),
                    startLine = offset,
                    returnedLines = window.Length,
                    totalLines = lines.Length,
                    truncated = !exhausted,
                    servedFromCarriedContext = true,
                }
            ),
            [requested],
            null
        );
    }

    /// <summary>
    /// Memoises the context the gather phase already assembled, so a re-read of a
    /// seeded file is answered from memory instead of a disk read.
    ///
    /// Only sections without a start line are seeded as whole-file reads; a section
    /// that starts elsewhere is not the window the model asked for. File summaries are
    /// seeded as get_file_summary results.
    /// </summary>
    private Dictionary<string, CachedToolOutput> SeedToolCacheFromExistingSections(
        string workspaceRoot,
        IReadOnlyList<CodeContextSection> sections
    )
    {
        // A dictionary capacity is only a sizing hint; it does not cap the number of entries.
        var cache = new Dictionary<string, CachedToolOutput>(ToolCacheCapacity, StringComparer.OrdinalIgnoreCase);
        foreach (var section in sections)
        {
            var path = NormalizePath(section.Path);
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(section.Content))
            {
                continue;
            }
            // The index summary is a whole answer to the get_file_summary query, so it
            // is served from memory.
            if (string.Equals(section.Purpose, "llm_investigation_file_summary", StringComparison.Ordinal))
            {
                cache["get_file_summary:" + path] =
                    new CachedToolOutput(
                        BuildToolObservation(
                            "get_file_summary",
                            true,
                            $"Reused summary for {path} from earlier investigation context.",
                            new
                            {
                                path,
                                content = section.Content,
                                truncated = section.Content.Contains("[truncated]", StringComparison.Ordinal),
                                servedFromCarriedContext = true,
                            }
                        ),
                        true,
                        path,
                        HashText(section.Content)
                    );
                continue;
            }
            // Unlike BuildCarriedFileContents, a section with any start line, even 1, is not
            // seeded here.
            if (section.StartLine.HasValue)
            {
                continue;
            }
            var key =
                $"read_file:{path}:{1}:{DefaultReadFileLines}";
            cache[key] = new CachedToolOutput(
                BuildToolObservation(
                    "read_file",
                    true,
                    $"Reused {path} from context already gathered — the file was not reopened.",
                    new
                    {
                        path,
                        content = section.Content,
                        startLine = 1,
                        returnedLines = CountLines(section.Content),
                        truncated = section.Content.Contains("[truncated]", StringComparison.Ordinal),
                        totalLines = CountLines(section.Content),
                        servedFromCarriedContext = true,
                    }
                ),
                true,
                path,
                HashText(section.Content)
            );
        }
        return cache;
    }

    private static string? StringProperty(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var property)
        && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;

    private static int? IntProperty(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var property)
        && property.ValueKind == JsonValueKind.Number
        && property.TryGetInt32(out var value)
            ? value
            : null;

    /// <summary>
    /// Text longer than SummarizedLineChars is cut to that length and followed by "...".
    /// </summary>
    private static string? Clip(string? text) =>
        text is not null && text.Length > SummarizedLineChars
            ? text[..SummarizedLineChars] + "..."
            : text;

    private static object CompactLine(JsonElement line) =>
        new { line = IntProperty(line, "line"), text = Clip(StringProperty(line, "text")) };

    private static object CompactReference(JsonElement reference)
    {
        string? enclosing = null;
        if (
            reference.TryGetProperty("enclosing", out var result)
            && result.ValueKind == JsonValueKind.Object
        )
        {
            enclosing =
                $"{StringProperty(result, "symbol")} (lines {IntProperty(result, "startLine")}-{IntProperty(result, "endLine")})";
        }
        return new
        {
            path = StringProperty(reference, "path"),
            line = IntProperty(reference, "line"),
            kind = StringProperty(reference, "kind"),
            text = Clip(StringProperty(reference, "text")),
            enclosing,
        };
    }

    private static void CopyWhenPresent(
        JsonElement output,
        Dictionary<string, object?> summary,
        string name
    )
    {
        if (
            output.TryGetProperty(name, out var element)
            && element.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined
        )
        {
            summary[name] = element.Clone();
        }
    }
}
