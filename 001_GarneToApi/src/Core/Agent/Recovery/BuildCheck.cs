using GarneTo.Api.Core.Agent.Usage;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// One allow-listed build command the planner chose: what to run, where, and how its result
/// is read. <see cref="DependenciesAlreadyPresent"/> records whether the install directory
/// already held its modules when the check was planned; <see cref="DependencyInputs"/> and
/// <see cref="DependencyDirectories"/> key an install for reuse.
/// </summary>
public sealed record BuildCheck(
    string Label,
    string FileName,
    string Arguments,
    string RelativeWorkingDirectory,
    bool InstallsDependencies,
    bool BlocksDependents,
    ScaffoldCheckComponent Component,
    TimeSpan? Timeout = null,
    bool DependenciesAlreadyPresent = false,
    IReadOnlyDictionary<string, string>? Environment = null,
    RunPhase Phase = RunPhase.Build,
    bool CacheableBuild = false,
    IReadOnlyList<string>? DependencyInputs = null,
    IReadOnlyList<string>? DependencyDirectories = null);
