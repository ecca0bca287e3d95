/*
 * Appends run ledger entries and reads them back by stream id, at most 500 by default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarneTo.Api.Core.Agent.RunLedger;

public interface IAgentRunLedger
{
    void Append(AgentRunLedgerEntry entry);
    IReadOnlyList<AgentRunLedgerEntry> GetEntries(string streamId, int maxEntries = 500);
}
