/*
 * Supplies one shared no-op patch scorer, reachable only through Instance because the constructor
 * is private; Score ignores its inputs and reports a perfect, low-risk patch that needs no review.
 */
using System.Collections.Concurrent;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class NullPatchQualityScoringEngine : IPatchQualityScoringEngine
{
    public static readonly NullPatchQualityScoringEngine Instance = new();

    private NullPatchQualityScoringEngine()
    {
    }

    public PatchQualityScore Score(AgentIntent intent, DiffGenerationResult diff, IReadOnlyList<ModifyEdit> edits)
    {
        return new PatchQualityScore
        {
            Score = 1d,
            RiskLevel = "low",
            Signals = Array.Empty<PatchQualitySignal>(),
            RequiresExplicitReview = false
        };
    }
}
