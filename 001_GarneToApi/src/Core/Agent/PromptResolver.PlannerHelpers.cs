namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Controls which repository file contents are included in planner context.
/// </summary>
internal readonly record struct PlannerContext(
    bool IncludeRepositoryFiles,
    bool IncludeDependencyImpactMetadata,
    bool IsBugFix)
{
    /// <summary>
    /// Two-argument form always sets IsBugFix to false.
    /// </summary>
    public PlannerContext(bool includeRepositoryFiles, bool includeDependencyImpactMetadata)
        : this(includeRepositoryFiles, includeDependencyImpactMetadata, false)
    {
    }

    /// <summary>
    /// Excludes repository files and dependency impact metadata, and is not a bug fix.
    /// </summary>
    public static PlannerContext NoRepositoryMetadata => new(false, false);
}
