using System.Diagnostics.CodeAnalysis;

namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>
/// Models system requirements for each generated app depth and turns them into the
/// estimate the driver quotes before building.
/// </summary>
public interface IScaffoldEstimateService
{
    /// <summary>
    /// One estimate per app depth; the objective defaults to empty so options can be listed before
    /// one is given.
    /// </summary>
    IReadOnlyList<ScaffoldDepthEstimate> GetDepthOptions(string objective = "");
}
