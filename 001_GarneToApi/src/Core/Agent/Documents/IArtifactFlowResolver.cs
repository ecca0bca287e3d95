using GarneTo.Api.Contracts.Models;
using GarneTo.Contracts.Worker;

namespace GarneTo.Api.Core.Agent.Documents;

/// <summary>
/// Turns file configuration into the destination actually used by a run.
/// </summary>
public interface IArtifactFlowResolver
{
    /// <summary>
    /// conversationId may be null, so the destination must still resolve from the workspace root
    /// and the flow.
    /// </summary>
    ArtifactDestinationPolicy Resolve(
        string workspaceRoot,
        string? conversationId,
        WorkerArtifactFlow flow);
}
