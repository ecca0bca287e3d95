using System.Diagnostics.CodeAnalysis;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Writes one stage of a generated application, and does nothing else: the
/// plan decides what the stage holds and in what order stages build, and the
/// service saves what this returns.
/// </summary>
public interface IScaffoldStageGenerator
{
    /// <summary>
    /// Returns file edits only; the service that called this saves them, so this writes nothing to
    /// disk.
    /// </summary>
    Task<IReadOnlyList<ScaffoldFileEdit>> GenerateStageAsync(
        ScaffoldStageRequest request,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Which part of the app a stage targets; General covers stages that belong to neither side.
/// </summary>
public enum ScaffoldStageComponent
{
    General,
    Frontend,
    Backend,
    /// <summary>Code both halves build on; a passing shared checkpoint lifts every halt.</summary>
    Shared,
}

/// <summary>
/// The role a stage plays in the plan, kept as a kind so the plan can order stages by it.
/// </summary>
public enum ScaffoldStageKind
{
    Infrastructure,
    Domain,
    Refinement,
    Join,
}
