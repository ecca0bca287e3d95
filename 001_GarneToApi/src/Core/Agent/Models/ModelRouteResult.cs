/*
 * Reports whether routing for a stage succeeded, with the chosen provider, model and profile, or a
 * failure reason.
 */
namespace GarneTo.Api.Core.Agent.Models;

public sealed record ModelRouteResult(
    bool Succeeded,
    string? Provider,
    string? ModelId,
    string Stage,
    string? FailureReason = null,
    ModelProfile? Profile = null);
