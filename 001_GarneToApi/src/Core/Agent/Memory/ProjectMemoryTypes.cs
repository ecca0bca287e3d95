namespace GarneTo.Api.Core.Agent.Memory;

/// <summary>
/// Valid self-referential memory type slugs for project memory entries.
/// </summary>
public static class ProjectMemoryTypes
{
    public const string User = "user";
    public const string Feedback = "feedback";
    public const string Project = "project";
    public const string Reference = "reference";

    /// <summary>
    /// Ordinal comparison, so "User" or "USER" is not a valid type; only the four lowercase slugs
    /// are accepted.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        User,
        Feedback,
        Project,
        Reference
    };
}
