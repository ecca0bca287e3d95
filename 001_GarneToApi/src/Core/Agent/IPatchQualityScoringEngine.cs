/*
 * Scores a patch from the intent, the generated diff and its list of edits.
 */
using System.Collections.Generic;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface IPatchQualityScoringEngine
{
    PatchQualityScore Score(AgentIntent intent, DiffGenerationResult diff, IReadOnlyList<ModifyEdit> edits);
}
