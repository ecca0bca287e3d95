/*
 * Records per-session audit events with a type, scope and summary, and reads them back by session.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IAgentAuditTrailService
{
    void Record(string sessionId, string eventType, IReadOnlyList<string> scope, string summary);
    IReadOnlyList<AgentAuditEntry> GetEntries(string sessionId);
}
