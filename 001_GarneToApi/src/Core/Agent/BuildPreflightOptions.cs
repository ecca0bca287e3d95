/*
 * Holds build preflight settings and their defaults: on, at most 6 build units, discovery depth 3,
 * and a 12-minute timeout.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class BuildPreflightOptions
{
    public const string SectionName = "BuildPreflight";

    public bool Enabled { get; set; } = true;

    public int MaxBuildUnits { get; set; } = 6;

    public int MaxDiscoveryDepth { get; set; } = 3;

    public int TimeoutMinutes { get; set; } = 12;
}
