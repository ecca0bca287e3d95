/*
 * Produces a DiffGenerationResult from an intent and its list of ModifyEdit values.
 */
using System.Collections.Generic;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface IDiffService
{
    DiffGenerationResult Generate(AgentIntent intent, IReadOnlyList<ModifyEdit> edits);
}
