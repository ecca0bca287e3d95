/*
 * Names a stage, the model capabilities it requires and an optional prompt token estimate, which
 * defaults to zero.
 */
namespace GarneTo.Api.Core.Agent.Models;

public sealed record ModelRouteRequest(
    string Stage,
    IReadOnlyList<ModelCapability> RequiredCapabilities,
    int EstimatedPromptTokens = 0);
