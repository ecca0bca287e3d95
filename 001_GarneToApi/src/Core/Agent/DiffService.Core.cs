/*
 * Declares private record types that the diff service's partial parts use to carry compared lines,
 * patch targets, edit results, conflict context and rebase outcomes between steps.
 */
using GarneTo.Api.Contracts.Models;
using System.Text.Json;

namespace GarneTo.Api.Core.Agent;

public sealed partial class DiffService : IDiffService
{
    private readonly partial record struct ComparableLine(string Display, string Comparable);

    /// <summary>
    /// Only the first five values must be given; omitted ones default to strategy "legacy", zero
    /// confidence and no exact match.
    /// </summary>
    private readonly record struct PatchTarget(
        int StartLine,
        int EndLine,
        string MemberName,
        string Purpose,
        string Kind,
        string Strategy = "legacy",
        double Confidence = 0,
        bool ExactMatch = false);

    /// <summary>
    /// Record equality compares every member, and the list members compare by reference, not by
    /// contents.
    /// </summary>
    private sealed record EditApplicationResult(
        IReadOnlyList<ComparableLine> Lines,
        int AppliedCount,
        IReadOnlyList<string> MissingTargets,
        IReadOnlyList<string> ResolvedAnchorNames,
        string Strategy,
        bool ExactMatch,
        double Confidence,
        int UpdatedBoundaryEndLine);

    /// <summary>
    /// Unlike the patch-plan result's optional conflict, this Conflict member is non-nullable.
    /// </summary>
    private sealed record LivePatchContextResult(
        GarneTo.Api.Contracts.Models.CodeContextSection SourceSection,
        GarneTo.Api.Contracts.Models.CodeContextSection FileSection,
        AgentConflictResult Conflict);

    /// <summary>
    /// Reports a rebase attempt as a success flag, the section it yields and a text reason.
    /// </summary>
    private sealed record SafeRebaseAttemptResult(
        bool Succeeded,
        GarneTo.Api.Contracts.Models.CodeContextSection SourceSection,
        string Reason);

    private sealed partial record PatchPlanBuildResult(
        PatchPlan PatchPlan,
        GarneTo.Api.Contracts.Models.CodeContextSection SourceSection,
        bool FallbackRequired,
        string FallbackReason,
        bool NoChangesDetected,
        string NoChangesReason,
        string AnchorStrategy,
        double AnchorConfidence,
        int FileLineCount,
        AgentConflictResult? Conflict = null);
}
