/*
 * Records that report the outcome of applying anchor edits to lines: success or failure details,
 * the updated lines, and each applied edit's line range.
 */
namespace GarneTo.Api.Core.Agent;

public sealed record AnchorModificationResult(
    bool Succeeded,
    IReadOnlyList<string> UpdatedLines,
    int AppliedCount,
    IReadOnlyList<AppliedAnchorEdit> AppliedEdits,
    IReadOnlyList<string> ResolvedAnchorNames,
    string Strategy,
    bool ExactMatch,
    double Confidence,
    int UpdatedBoundaryEndLine,
    string? FailureReason,
    string? FailureDiagnostic);

public sealed record AppliedAnchorEdit(
    string Operation,
    string AnchorType,
    string Identifier,
    int StartLine,
    int EndLine);

/// <summary>
/// As a record struct it compares by value, so two scopes with equal start and end lines are equal.
/// </summary>
public readonly record struct AnchorScope(int StartLine, int EndLine);
