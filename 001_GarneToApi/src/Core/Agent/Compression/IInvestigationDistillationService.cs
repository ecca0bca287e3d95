using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Compression;

/// <summary>
/// Distills an investigation into a compact knowledge state.
/// </summary>
public interface IInvestigationDistillationService
{
    /// <summary>
    /// Runs synchronously. BuildWorkingSummary turns the resulting state into prompt text.
    /// </summary>
    DistilledKnowledgeState Distill(InvestigationDistillationInput input);

    /// <summary>
    /// The prompt rendering of a distilled knowledge state.
    /// </summary>
    string BuildWorkingSummary(DistilledKnowledgeState state);
}
