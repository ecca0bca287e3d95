using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Compression;

/// <summary>
/// Selects archived observations worth re-injecting after compaction. Failed observations and
/// outputs of tools that are already restored elsewhere are filtered out. Per-item count and
/// total character budgets keep the rehydration cost predictable.
/// </summary>
public static class ArchivedObservationSelector
{
    // Tools whose recent outputs are already restored by other means. Re-injecting the archived
    // observation would just duplicate content the model already has.
    private static readonly HashSet<string> AlreadyRestoredTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "read_file",
        "get_file_summary",
    };

    // Picks successful, non-restored-tool observations from the tail of the archive (most recent
    // first), bounded by `maxObservations` and `maxChars`. Skips failed observations and those of
    // tools already restored elsewhere, deduplicates identical entries, and stops once the total
    // char budget is exhausted.
    public static ArchiveRecall Select(
        CompressionArchivePayload payload,
        int maxObservations,
        int maxChars)
    {
        // Nothing to do on an empty archive or a non-positive budget, so all counters report zero.
        if (payload == null || payload.Observations.Count == 0 || maxObservations <= 0 || maxChars <= 0)
        {
            return new ArchiveRecall(Array.Empty<string>(), 0, 0, 0, 0);
        }

        var selected = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var skippedFileReads = 0;
        var skippedFailed = 0;
        var totalChars = 0;

        // Walks newest to oldest so the budgets are spent on the most recent observations.
        for (var i = payload.Observations.Count - 1; i >= 0; i--)
        {
            if (selected.Count >= maxObservations || totalChars >= maxChars)
            {
                break;
            }

            var observation = payload.Observations[i];
            // Blank entries are skipped without counting in either skip counter.
            if (string.IsNullOrWhiteSpace(observation))
            {
                continue;
            }

            var label = Describe(observation);
            if (label is null)
            {
                // Unparseable or tool-less entries are dropped silently and counted nowhere.
                continue;
            }

            var isSuccess = label.Value.Succeeded;
            if (!isSuccess)
            {
                skippedFailed++;
                continue;
            }

            if (AlreadyRestoredTools.Contains(label.Value.Tool))
            {
                skippedFileReads++;
                continue;
            }

            // Only exact duplicates are removed, compared ordinally on the raw JSON text.
            if (!seen.Add(observation))
            {
                continue;
            }

            // The first pick is always taken even if it alone exceeds maxChars, so a non-empty
            // result is possible with one oversized item; later items that would overflow end the
            // scan rather than being skipped.
            if (totalChars + observation.Length > maxChars && selected.Count > 0)
            {
                break;
            }

            selected.Add(observation);
            totalChars += observation.Length;
        }

        // We walked the archive from the tail; reverse so consumers see chronological order
        // (oldest preserved observation first, newest preserved observation last).
        selected.Reverse();
        // Considered reports the full archive size, not just the entries the loop reached before
        // breaking.
        return new ArchiveRecall(selected, payload.Observations.Count, selected.Count, skippedFileReads, skippedFailed);
    }

    // Extracts the tool name and success flag from a `{"tool":"…","succeeded":…}` observation
    // envelope. Returns null when the JSON is malformed, not an object, or missing the tool field.
    // `Succeeded` is false only when the envelope explicitly reports `"succeeded": false`.
    private static (string Tool, bool Succeeded)? Describe(string observation)
    {
        try
        {
            // JsonDocument holds pooled buffers, so it is disposed when parsing finishes.
            using var doc = JsonDocument.Parse(observation);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                // A non-string tool value is treated the same as a missing one.
                var tool = doc.RootElement.TryGetProperty("tool", out var toolEl)
                    && toolEl.ValueKind == JsonValueKind.String
                    ? toolEl.GetString()
                    : null;
                if (string.IsNullOrWhiteSpace(tool))
                {
                    return null;
                }

                // An absent `succeeded` field counts as success.
                var succeeded = !doc.RootElement.TryGetProperty("succeeded", out var successEl)
                    || successEl.ValueKind != JsonValueKind.False;
                // Any value other than JSON false, including "false" as a string, counts as
                // success.
                return (tool, succeeded);
            }
        catch (JsonException)
        {
            // Only JsonException is caught; other exceptions propagate to the caller.
            return null;
        }
    }
}
