/*
 * Supplies a resolver that plans no investigation at all: a single shared object ignores the
 * request, intent, workspace and every optional classification hint, and hands back the empty
 * contract.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Resolver that performs no investigation. Returns <see cref="InvestigationContract.Empty"/>
/// for every request.
/// </summary>
public sealed class NullInvestigationDepthResolver : IInvestigationDepthResolver
{
    public static readonly NullInvestigationDepthResolver Instance = new();

    /// <summary>
    /// Private, so the static Instance field is the only object of this type that can exist.
    /// </summary>
    private NullInvestigationDepthResolver()
    {
    }

    public InvestigationContract Resolve(
        AgentRequest request,
        AgentIntent intent,
        WorkspaceMetadata workspaceMetadata,
        string? modelInvestigationIntent = null,
        TaskType? resolvedTaskType = null,
        string? resolvedOperation = null,
        string? intentKind = null)
    {
        return InvestigationContract.Empty;
    }
}
