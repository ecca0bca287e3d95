using System.Diagnostics.CodeAnalysis;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Composes the plan that builds a new application from nothing, one stage at
/// a time, in the order the codebase has to exist to be coherent.
/// </summary>
public interface IScaffoldPlanComposer
{
    /// <summary>
    /// Returns the stages in build order, so a caller must run them in sequence rather than reorder
    /// or parallelise them.
    /// </summary>
    Task<IReadOnlyList<ScaffoldPlanStep>> ComposeAsync(
        string objective,
        CancellationToken cancellationToken = default,
        string? designDocument = null);
}
