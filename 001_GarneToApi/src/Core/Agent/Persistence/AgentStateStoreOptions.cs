/*
 * Holds state-store settings named by the AgentStateStore section; provider, schema and table
 * default to postgresql, public and agent_task_state, and the connection string is optional.
 */
namespace GarneTo.Api.Core.Agent.Persistence;

public sealed class AgentStateStoreOptions
{
    public const string SectionName = "AgentStateStore";

    public string Provider { get; set; } = "postgresql";

    public string? ConnectionString { get; set; }

    public string Schema { get; set; } = "public";

    public string TableName { get; set; } = "agent_task_state";
}
