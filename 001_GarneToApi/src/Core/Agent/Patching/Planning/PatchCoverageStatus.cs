/*
 * Coverage verdicts for a patch preview against its plan, from complete and satisfied to refusals,
 * unsafe changes, and partial or multi-target previews; Complete is the default.
 */
namespace GarneTo.Api.Core.Agent.Patching.Planning;

public enum PatchCoverageStatus
{
    Complete,
    Partial,
    UnderApplied,
    OverApplied,
    UnsafeUnrelatedChanges,
    FullRewriteNotAllowed,
    FormattingOnlyNoise,
    NoOp,
    RequiresClarification,
    Satisfied,
    PartialPatchPreview,
    PatchCoverageFailed,
    FullRewriteRequiresExplicitApproval,
    ChangePlanRequiresClarification,
    RefusedMissingRangeOrSymbol,
    Unsafe,
    FullPatchPreview,
    MultiTargetPatchPreview,
    MultiTargetPartialPatchPreview,
}
