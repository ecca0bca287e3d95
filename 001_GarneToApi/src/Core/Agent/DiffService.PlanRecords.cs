/*
 * Declares the private data records that DiffService passes between its patch-planning steps: a
 * plan for one target file, resolved members and anchors with their line ranges, and the outcome
 * of an anchor lookup.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed partial class DiffService : IDiffService
{
    /// <summary>
    /// Result of alignment between parsed patch edits and correctly-resolved anchors.
    /// </summary>
    private sealed partial record PatchPlanBuildResult
    {
    }

    /// <summary>
    /// Record equality compares these list members by reference, so two plans with equal contents
    /// but different list instances are unequal.
    /// </summary>
    private sealed record PatchPlan(
        string TargetPath,
        CodeContextSection? SourceSection,
        int FileBaseLine,
        IReadOnlyList<ComparableLine> FileLines,
        IReadOnlyList<ComparableLine> UpdatedFileLines,
        IReadOnlyList<AppliedAnchorEdit> AppliedEdits,
        IReadOnlyList<ComparableLine> OriginalTargetLines,
        IReadOnlyList<ComparableLine> UpdatedTargetLines,
        PatchTarget Target,
        bool AllowsWholeFileRewrite);

    private readonly record struct ResolvedMember(
        string Name,
        string Kind,
        int StartLine,
        int EndLine);

    private readonly record struct ResolvedAnchor(
        int StartLine,
        int EndLine,
        string DisplayName,
        string Strategy,
        double Confidence,
        bool ExactMatch);

    /// <summary>
    /// All three members are nullable and nothing here ties them together, so one result may carry
    /// an anchor, a message, both or neither.
    /// </summary>
    private readonly record struct AnchorResolutionResult(
        ResolvedAnchor? Anchor,
        string? ErrorMessage,
        string? Diagnostic);
}
