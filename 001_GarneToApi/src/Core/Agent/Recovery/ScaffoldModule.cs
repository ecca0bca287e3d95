/*
 * Bundles one component with its ordered stages; IsEmpty is true when none are held.
 */
using System.Collections.Generic;
using GarneTo.Api.Core.Agent.Recovery.Templates;

namespace GarneTo.Api.Core.Agent.Recovery;

public sealed record ScaffoldModule(
    ScaffoldStageComponent Component,
    IReadOnlyList<ScaffoldStage> Stages)
{
    public bool IsEmpty => Stages.Count == 0;
}
