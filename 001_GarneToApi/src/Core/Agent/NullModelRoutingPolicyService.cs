/*
 * Routes models by choosing none: one shared instance returns an empty string for every prompt and
 * intent.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class NullModelRoutingPolicyService : IModelRoutingPolicyService
{
    public static readonly NullModelRoutingPolicyService Instance = new();

    /// <summary>
    /// Private, so Instance is the only way to get this service.
    /// </summary>
    private NullModelRoutingPolicyService()
    {
    }

    public string SelectModel(StructuredPrompt prompt, AgentIntent intent)
    {
        return string.Empty;
    }
}
