using System.Collections.Concurrent;
using GarneTo.Api.Contracts.Models;
using Microsoft.Extensions.Options;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Keeps each session's audit entries in memory, oldest first, dropping the oldest once a session
/// holds more than AgentPolicyControls:MaxAuditEntriesPerSession. Summaries are redacted by the
/// policy controls before they are kept.
/// </summary>
public sealed class AgentAuditTrailService : IAgentAuditTrailService
{
    private readonly ConcurrentDictionary<string, List<AgentAuditEntry>> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly IAgentPolicyControlService _policyControlService;
    private readonly int _maxEntries;

    public AgentAuditTrailService(IOptions<AgentPolicyControlOptions> options, IAgentPolicyControlService policyControlService)
    {
        // At least one entry is kept per session, even when the option is zero or negative.
        _maxEntries = Math.Max(1, options.Value.MaxAuditEntriesPerSession);
        _policyControlService = policyControlService;
    }

    public void Record(string sessionId, string eventType, IReadOnlyList<string> scope, string summary)
    {
        // A null session id shares the empty-string bucket. Session ids match ignoring case.
        var entries = _entries.GetOrAdd(sessionId ?? string.Empty, _ => new List<AgentAuditEntry>());
        // GetOrAdd guards only the dictionary. The list itself is locked for every add, trim and
        // copy.
        lock (entries)
        {
            entries.Add(new AgentAuditEntry
            {
                EventType = eventType,
                Scope = scope.ToArray(),
                Summary = _policyControlService.Redact(summary)
            });
            if (entries.Count > _maxEntries)
            {
                // For example, a limit of 3 and 4 entries removes the single oldest.
                entries.RemoveRange(0, entries.Count - _maxEntries);
            }
        }
    }

    public IReadOnlyList<AgentAuditEntry> GetEntries(string sessionId)
    {
        if (!_entries.TryGetValue(sessionId ?? string.Empty, out var entries))
        {
            return Array.Empty<AgentAuditEntry>();
        }

        lock (entries)
        {
            // A copy is returned, so entries added later never show through to the caller.
            return entries.ToArray();
        }
    }
}
