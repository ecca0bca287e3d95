using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// The briefing on the last scaffold build in a workspace travels with a request as a context
/// section under one reserved path. It is not a file: scope, target and viewed-file collection
/// skip it, and the investigation loop reads it as a briefing.
/// </summary>
public static class ScaffoldRunHistory
{
    /// <summary>Reserved path of the summary section.</summary>
    public const string SummarySectionPath = ".garneto/scaffold-history.md";

    public static bool IsSummarySection(string? path)
        => !string.IsNullOrWhiteSpace(path)
           && string.Equals(
               path.Replace('\\', '/').Trim().TrimStart('.', '/'),
               SummarySectionPath.TrimStart('.', '/'),
               StringComparison.OrdinalIgnoreCase);

    public static bool IsSummarySection(CodeContextSection? section)
        => section is not null && IsSummarySection(section.Path);
}
