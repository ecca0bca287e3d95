
namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// The report of one stage. The stage name and its created files travel with the build check run
/// after it, and DeclinedBecause is null unless the stage gave a reason.
/// </summary>
public sealed record ScaffoldStageResult(
    string StageName,
    IReadOnlyList<string> CreatedFiles,
    ScaffoldVerificationReport BuildAfterStage,
    string? DeclinedBecause = null)
{
    /// <summary>
    /// The linter's fixes inside THIS stage's output, attributed. Empty unless set.
    /// </summary>
    public IReadOnlyList<ScaffoldRepairOrigin> RepairOrigins { get; init; } = Array.Empty<ScaffoldRepairOrigin>();
}
