using System.Linq;
using GarneTo.Api.Core.Observability;

namespace GarneTo.Api.Core.Agent.RunLedger;

/// <summary>
/// The agent run ledger as a mapping layer over <see cref="IObservabilityEventWriter"/>, not a
/// parallel store. New runs are written as observability events. Entry metadata lands on
/// <see cref="ObservabilityEvent.Metadata"/> after it goes through redaction.
/// </summary>
public sealed class ObservabilityRunLedger : IAgentRunLedger
{
    private readonly IObservabilityEventWriter _events;
    private readonly ILogRedactionService _redaction;
    private readonly IObservabilityContextAccessor _context;

    public ObservabilityRunLedger(
        IObservabilityEventWriter events,
        ILogRedactionService redaction,
        IObservabilityContextAccessor context)
    {
        _events = events;
        _redaction = redaction;
        _context = context;
    }

    public void Append(AgentRunLedgerEntry entry)
    {
        var ctx = _context.Current;
        var name = MapName(entry);

        // Drops null-valued entries and rebuilds the keys case-insensitively, so later assignments
        // replace a key whatever its case; duplicate keys differing only by case would make
        // ToDictionary throw.
        var metadata = (entry.Metadata ?? new Dictionary<string, string?>())
            .Where(x => x.Value is not null)
            .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
        // Preserve the legacy event-type string for consumers that discriminate on it
        // (status vs runtime); the entry's source overwrites any "source" key in the metadata.
        metadata["legacyEventType"] = entry.EventType;
        metadata["source"] = entry.Source;
        if (entry.Scope.Count > 0)
        {
            // Scope values are written only as hashes joined with commas, never as plain text; an
            // empty scope adds no key at all.
            metadata["scopeHashes"] = string.Join(',', entry.Scope.Select(_redaction.Hash));
        }

        // The result of TryWrite is ignored, so a failed write never surfaces to the caller of
        // Append.
        _events.TryWrite(new ObservabilityEvent
        {
            Name = name,
            Category = entry.Source.ToLowerInvariant(),
            TimestampUtc = entry.CreatedAtUtc,
            RequestId = ctx?.RequestId,
            UserId = ctx?.UserId,
            SessionId = entry.SessionId ?? ctx?.SessionId,
            TaskId = entry.TaskId ?? ctx?.TaskId,
            RunId = entry.StreamId,
            PhaseId = ctx?.PhaseId,
            Success = ParseSuccess(entry.Status),
            ErrorCode = ParseSuccess(entry.Status) == false ? entry.Metadata?.GetValueOrDefault("failureType") : null,
            Metadata = _redaction.RedactMetadata(metadata),
        });
    }

    public IReadOnlyList<AgentRunLedgerEntry> GetEntries(string streamId, int maxEntries = 500)
    {
        // Entries are written as observability events only; this ledger does not read them back.
        return Array.Empty<AgentRunLedgerEntry>();
    }

    private static string MapName(AgentRunLedgerEntry entry)
    {
        // A completion on the "status" source is decided by the event type before the status is
        // looked at, so a "status" entry with "complete" in its event type is named completed even
        // if its status says failed.
        var status = entry.Status?.ToLowerInvariant();
        if (entry.Source.Equals("status", StringComparison.OrdinalIgnoreCase) &&
            entry.EventType.Contains("complete", StringComparison.OrdinalIgnoreCase))
        {
            return "agent.run.completed";
        }

        return status switch
        {
            "failed" or "error" => "agent.run.failed",
            "cancelled" or "canceled" => "agent.run.cancelled",
            _ => "agent.legacy.event",
        };
    }

    /// <summary>
    /// Returns null for a missing or unknown status so Success records "unknown" rather than a
    /// guess; cancellation counts as not successful.
    /// </summary>
    private static bool? ParseSuccess(string? status)
    {
        return status?.ToLowerInvariant() switch
        {
            "completed" or "succeeded" or "complete" or "success" => true,
            "failed" or "error" or "cancelled" or "canceled" => false,
            _ => null,
        };
    }
}
