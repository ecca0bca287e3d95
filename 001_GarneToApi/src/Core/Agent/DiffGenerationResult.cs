/*
 * Immutable outcome of building a unified diff, with the diff text, how the anchor matched and how
 * confidently, line counts, fallback and partial-update flags, structural warnings and any
 * conflict.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Only NoChangesReason is optional and defaults to null, so every other value must be supplied
/// when constructing.
/// </summary>
public sealed record DiffGenerationResult(
    string UnifiedDiff,
    CodeContextSection? SourceSection,
    bool UsedFullSectionFallback,
    int HunkCount,
    bool NoChangesDetected,
    bool IsPartialUpdate,
    string? PartialUpdateContent,
    bool FallbackRequired,
    string? FallbackReason,
    bool ExactAnchorMatch,
    string? AnchorStrategy,
    double AnchorConfidence,
    int OriginalLineCount,
    int UpdatedLineCount,
    int DiffLineCount,
    int ChangedOldLineCount,
    int ChangedNewLineCount,
    int FileLineCount,
    bool HasStructureMismatch,
    bool HasDuplicatedBlocks,
    string? TargetMemberName,
    AgentConflictResult? Conflict,
    string? NoChangesReason = null);
