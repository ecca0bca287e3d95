/*
 * Splits a flat, ordered stage list into a plan. General stages that come before any join or
 * component stage form the foundation, and later General stages form finalisation. Join stages are
 * collected on their own, and component stages are grouped into Frontend and then Backend modules.
 * The full input order is kept unchanged as Sequence, which AllStages returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarneTo.Api.Core.Agent.Recovery;

public sealed record ScaffoldPlan(
    IReadOnlyList<ScaffoldStage> Foundation,
    IReadOnlyList<ScaffoldModule> Modules,
    IReadOnlyList<ScaffoldStage> Join,
    IReadOnlyList<ScaffoldStage> Sequence,
    IReadOnlyList<ScaffoldStage> Finalisation)
{
    public ScaffoldModule? Frontend => Modules.FirstOrDefault(module => module.Component == ScaffoldStageComponent.Frontend);
    public ScaffoldModule? Backend => Modules.FirstOrDefault(module => module.Component == ScaffoldStageComponent.Backend);
    public IReadOnlyList<ScaffoldStage> AllStages => Sequence;

    public static ScaffoldPlan Partition(IReadOnlyList<ScaffoldStage> stages)
    {
        // A null list is treated as empty, and the array copy holds the order that Sequence keeps.
        var ordered = (stages ?? Array.Empty<ScaffoldStage>()).ToArray();
        var foundation = new List<ScaffoldStage>();
        var finalisation = new List<ScaffoldStage>();
        var join = new List<ScaffoldStage>();
        var byComponent = new Dictionary<ScaffoldStageComponent, List<ScaffoldStage>>();
        // Turns true at the first join or non-General stage and never resets. For example, with
        // General, Frontend, General, the first stage goes to foundation and the last to
        // finalisation.
        var featureOrAssembly = false;
        foreach (var stage in ordered)
        {
            if (stage.Kind == ScaffoldStageKind.Join)
            {
                featureOrAssembly = true;
                join.Add(stage);
                continue;
            }
            if (stage.Component == ScaffoldStageComponent.General)
            {
                if (featureOrAssembly) finalisation.Add(stage);
                else foundation.Add(stage);
                continue;
            }
            featureOrAssembly = true;
            if (!byComponent.TryGetValue(stage.Component, out var component))
            {
                component = [];
                byComponent[stage.Component] = component;
            }
            component.Add(stage);
        }

        var modules = new List<ScaffoldModule>();
        // Only Frontend and Backend become modules, in that order; stages of any other non-General
        // component appear only in Sequence.
        foreach (var key in new[] { ScaffoldStageComponent.Frontend, ScaffoldStageComponent.Backend })
        {
            if (byComponent.TryGetValue(key, out var component) && component.Count > 0)
            {
                modules.Add(new ScaffoldModule(key, component));
            }
        }

        return new ScaffoldPlan(foundation, modules, join, ordered, finalisation);
    }
}
