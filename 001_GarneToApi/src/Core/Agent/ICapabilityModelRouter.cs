/*
 * Resolves a capability to a routed model, with optional token and vision hints.
 */
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface ICapabilityModelRouter
{
    RoutedModel Resolve(string capability, int estimatedPromptTokens = 0, bool requiresVision = false);
}
