/*
 * Works out which line range of a target file a set of search/replace edits may touch, and
 * re-anchors an older code section onto the current file snapshot. ResolvePatchTarget and
 * ResolveSafeRebaseTarget try resolvers in a fixed order of falling trust: a declared line range
 * checked against content, a unique content match, whole-file scopes, member metadata, then a name
 * search. Each PatchTarget carries a strategy label and a confidence. TrySafeRebase applies the
 * edits again to the live lines inside the resolved boundary and accepts the result only when it
 * succeeded, matched exactly and has confidence 1.0. All line matching slides a window over
 * ComparableLine values and compares their Comparable text with ordinal equality.
 */
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Patching;

namespace GarneTo.Api.Core.Agent;

public sealed partial class DiffService : IDiffService
{
    /// <summary>
    /// Re-anchors sourceSection onto the live file and proves that the edits still apply there
    /// deterministically. On success it returns the section rebuilt from live lines. Every failure
    /// path returns the original sourceSection with a reason, so callers always get a usable
    /// section back.
    /// </summary>
    private SafeRebaseAttemptResult TrySafeRebase(
        AgentIntent intent,
        string targetPath,
        CodeContextSection sourceSection,
        CodeContextSection liveFileSection,
        IReadOnlyList<ModifyEdit> edits)
    {
        // An empty live snapshot has nothing to anchor against. It also guarantees at least one
        // line for the file-scope ranges built later.
        var targetLines = CreateComparableLines(liveFileSection.Content);
        if (targetLines.Count == 0)
        {
            return new SafeRebaseAttemptResult(false, sourceSection, "Current file snapshot is empty.");
        }

        var rebasedSourceSection = sourceSection;
        PatchTarget? rebasedTarget = ResolveSafeRebaseTarget(
            intent,
            targetPath,
            sourceSection,
            targetLines);

        if (rebasedTarget is null)
        {
            // No target was found, so the code gathers diagnostics for the log. The loop finds the
            // first differing character. For example, source "abc" against live "abd" gives 2, and
            // "ab" against "abc" gives 2 through the length check below. Identical text leaves -1.
            var sourceNormalized = ModifyEditContentPolicy.NormalizeLineEndings(sourceSection.Content ?? "");
            var liveNormalized = ModifyEditContentPolicy.NormalizeLineEndings(liveFileSection.Content ?? "");
            var divergeAt = -1;
            var maxCompare = Math.Min(sourceNormalized.Length, liveNormalized.Length);
            for (var i = 0; i < maxCompare; i++)
            {
                if (sourceNormalized[i] != liveNormalized[i])
                {
                    divergeAt = i;
                    break;
                }
            }

            if (divergeAt < 0 && sourceNormalized.Length != liveNormalized.Length)
                divergeAt = maxCompare;

            // Snippet keeps the section and live heads on one log line. The reason returned to the
            // caller comes from DescribeAmbiguousAnchor, not from this log entry.
            _logger.LogWarning(
                "[REBASEFAIL] targetPath={TargetPath} sectionPurpose={Purpose} sectionStart={Start} sectionEnd={End} sectionChars={SectionChars} liveChars={LiveChars} liveLines={LiveLines} sectionMatchesLive={Matches} divergeAt={Diverge} sectionHead={SectionHead} liveHead={LiveHead} editCount={EditCount}",
                targetPath,
                sourceSection.Purpose ?? "<none>",
                sourceSection.StartLine?.ToString() ?? "<none>",
                sourceSection.EndLine?.ToString() ?? "<none>",
                sourceNormalized.Length,
                liveNormalized.Length,
                targetLines.Count,
                string.Equals(sourceNormalized, liveNormalized, StringComparison.Ordinal),
                divergeAt,
                Snippet(sourceNormalized),
                Snippet(liveNormalized),
                edits?.Count ?? 0);

            return new SafeRebaseAttemptResult(
                false,
                sourceSection,
                DescribeAmbiguousAnchor(targetPath, liveFileSection.Content, edits));
        }

        if (rebasedTarget.Value.StartLine < 1 || rebasedTarget.Value.EndLine < rebasedTarget.Value.StartLine)
        {
            return new SafeRebaseAttemptResult(
                false,
                sourceSection,
                "Safe rebase resolved an invalid target boundary.");
        }

        // The section is rebuilt from live lines before the engine runs, but it is returned only
        // on the success path at the end.
        rebasedSourceSection = BuildRebasedSourceSection(
            sourceSection,
            targetPath,
            targetLines,
            rebasedTarget.Value);

        // Methods and symbols are taken from the live content with line numbers starting at 1. The
        // structured members of every relevant section for this path are passed along as hints, so
        // the engine sees current positions, not stale ones.
        var liveMethods = _methodCatalogService.ExtractMethods(
            targetPath,
            liveFileSection.Content,
            baseLine: 1,
            intent.RelevantSections
                .Where(section => SectionMatchesTargetPath(section, targetPath))
                .SelectMany(section => section.Members)
                .ToArray());
        var liveSymbols = _methodCatalogService.ExtractSymbols(
            targetPath,
            liveFileSection.Content,
            baseLine: 1,
            intent.RelevantSections
                .Where(section => SectionMatchesTargetPath(section, targetPath))
                .SelectMany(section => section.Members)
                .ToArray());
        // The engine receives the live display lines and is limited to the rebased boundary
        // through AnchorScope.
        var rebaseResult = _anchorModificationEngine.Apply(
            targetPath,
            targetLines.Select(line => line.Display).ToArray(),
            fileBaseLine: 1,
            scope: new AnchorScope(rebasedTarget.Value.StartLine, rebasedTarget.Value.EndLine),
            edits: edits,
            methods: liveMethods,
            symbols: liveSymbols);

        if (!rebaseResult.Succeeded)
        {
            var failure = string.IsNullOrWhiteSpace(rebaseResult.FailureReason)
                ? "Safe rebase could not apply edits against the current snapshot."
                : $"Safe rebase could not apply edits: {rebaseResult.FailureReason}";
            return new SafeRebaseAttemptResult(false, sourceSection, failure);
        }

        // A successful fuzzy or partial-confidence match is still treated as failure. A rebase is
        // accepted only when anchoring was exact.
        if (!rebaseResult.ExactMatch || rebaseResult.Confidence < 1.0)
        {
            return new SafeRebaseAttemptResult(
                false,
                sourceSection,
                "Safe rebase required non-deterministic anchor matching.");
        }

        return new SafeRebaseAttemptResult(true, rebasedSourceSection, null);
    }

    /// <summary>
    /// Picks the boundary for a safe rebase and returns null when none is safe. Every non-null
    /// result has confidence 1.0.
    /// </summary>
    private static PatchTarget? ResolveSafeRebaseTarget(
        AgentIntent intent,
        string targetPath,
        CodeContextSection sourceSection,
        IReadOnlyList<ComparableLine> liveFileLines)
    {
        // The first choice is the section's own range, but only when the live lines in that range
        // equal the section content after line-ending normalization. A moved or edited block fails
        // this test and falls through to the content search.
        if (sourceSection.StartLine.HasValue && sourceSection.EndLine.HasValue)
        {
            var rangeContent = TryReadRangeContent(
                JoinLines(liveFileLines),
                sourceSection.StartLine.Value,
                sourceSection.EndLine.Value);
            if (!string.IsNullOrWhiteSpace(rangeContent)
                && string.Equals(
                    ModifyEditContentPolicy.NormalizeLineEndings(rangeContent),
                    ModifyEditContentPolicy.NormalizeLineEndings(sourceSection.Content),
                    StringComparison.Ordinal))
            {
                // The member is named from the section's target member first, then from its single
                // structured member. Kind falls back to "section".
                var targetMember = ResolveSectionTargetMember(sourceSection) ?? ResolveSingleStructuredMember(sourceSection.Members);
                return new PatchTarget(
                    sourceSection.StartLine.Value,
                    sourceSection.EndLine.Value,
                    targetMember?.Name,
                    sourceSection.Purpose,
                    targetMember?.Kind ?? "section",
                    "safe-rebase-range",
                    1.0,
                    true);
            }
        }

        // Second choice: find exactly one place in the live file where the section's lines appear.
        var sourceContentTarget = TryResolveTargetBySourceContent(
            sourceSection,
            liveFileLines,
            fileBaseLine: 1,
            purpose: sourceSection.Purpose);
        if (sourceContentTarget.HasValue)
        {
            return sourceContentTarget;
        }

        // Last choice is the whole file. This happens when the intent is broad, when the section
        // has neither a start nor an end line, or when its range already covers the file. For
        // example, StartLine 1 and EndLine 40 qualify on a 40-line file.
        if (IsBroadMultiMemberIntent(intent)
            || (!sourceSection.StartLine.HasValue && !sourceSection.EndLine.HasValue)
            || ((sourceSection.StartLine ?? 1) <= 1 && sourceSection.EndLine.GetValueOrDefault() >= liveFileLines.Count))
        {
            return new PatchTarget(
                1,
                liveFileLines.Count,
                null,
                sourceSection.Purpose,
                "file",
                "safe-rebase-file-scope",
                1.0,
                true);
        }

        // Null makes TrySafeRebase log divergence diagnostics and report an ambiguous anchor.
        return null;
    }

    private static CodeContextSection BuildRebasedSourceSection(
        CodeContextSection sourceSection,
        string targetPath,
        IReadOnlyList<ComparableLine> liveFileLines,
        PatchTarget target)
    {
        var rebasedLines = SliceLines(
            liveFileLines,
            target.StartLine,
            target.EndLine,
            fileBaseLine: 1);
        return new CodeContextSection
        {
            Path = targetPath,
            Purpose = sourceSection.Purpose,
            StartLine = target.StartLine,
            EndLine = target.EndLine,
            Content = JoinLines(rebasedLines),
            Members = sourceSection.Members
        };
    }

    /// <summary>
    /// Checks whether the live snapshot still shows what the expected section saw. When the section
    /// has a line range, only that range of the live text is compared. Otherwise the two whole
    /// snapshots must be equal by ordinal comparison.
    /// </summary>
    private static bool MatchesExpectedSnapshot(
        CodeContextSection expectedFileSection,
        string normalizedExpectedSnapshot,
        string normalizedLiveSnapshot)
    {
        if (expectedFileSection.StartLine.HasValue && expectedFileSection.EndLine.HasValue)
        {
            var liveContent = TryReadRangeContent(
                normalizedLiveSnapshot,
                expectedFileSection.StartLine.Value,
                expectedFileSection.EndLine.Value);
            return liveContent is not null
                && string.Equals(
                    ModifyEditContentPolicy.NormalizeLineEndings(liveContent),
                    normalizedExpectedSnapshot,
                    StringComparison.Ordinal);
        }

        // Without range metadata, the expected snapshot is treated as the whole file.
        return string.Equals(normalizedExpectedSnapshot, normalizedLiveSnapshot, StringComparison.Ordinal);
    }

    private static string? TryReadRangeContent(string content, int startLine, int endLine)
    {
        var lines = CreateComparableLines(content);
        if (startLine < 1 || endLine < startLine)
        {
            return null;
        }

        var fileBaseLine = 1;
        var startIndex = startLine - fileBaseLine;
        var count = endLine - startLine + 1;
        if (startIndex < 0 || startIndex + count > lines.Count)
        {
            return null;
        }

        // Joining with "\n" keeps the output comparable with content normalized by
        // NormalizeLineEndings.
        return string.Join("\n", lines.Skip(startIndex).Take(count).Select(line => line.Display));
    }

    /// <summary>
    /// Turns CR and LF into '*' so a logged snippet stays on one line. The result is cut to its
    /// first 48 characters.
    /// </summary>
    private static string Snippet(string value)
    {
        var oneLine = value.Replace('\r', '*').Replace('\n', '*');
        return oneLine.Length <= 48 ? oneLine : oneLine[..48];
    }

    /// <summary>
    /// Builds the unresolved-anchor message for the first edit whose non-blank search block does
    /// not match exactly once in the live content. Null content or a null edit list count as empty.
    /// </summary>
    internal static string DescribeAmbiguousAnchor(
        string targetPath,
        string liveContent,
        IReadOnlyList<ModifyEdit> edits)
    {
        var normalizedLive = ModifyEditContentPolicy.NormalizeLineEndings(liveContent ?? string.Empty);
        // Null edits and blank search blocks are skipped. Only an edit that can actually be
        // searched can be blamed.
        foreach (var edit in edits ?? Array.Empty<ModifyEdit>())
        {
            var normalizedSearch = ModifyEditContentPolicy.NormalizeLineEndings(edit?.Search ?? string.Empty);
            if (string.IsNullOrWhiteSpace(normalizedSearch))
            {
                continue;
            }

            if (!SearchBlockMatcher.TryFindSingle(normalizedLive, normalizedSearch, out _, out _))
            {
                return SearchBlockMatcher.DescribeUnresolved(targetPath, normalizedLive, normalizedSearch);
            }
        }

        // When every search block resolves uniquely, the description is still produced, with an
        // empty search.
        return SearchBlockMatcher.DescribeUnresolved(targetPath, normalizedLive, string.Empty);
    }

    /// <summary>
    /// Builds a result with status "conflict" for targetPath, carrying the expected and actual
    /// content hashes so the caller can report the mismatch.
    /// </summary>
    private static AgentConflictResult CreateConflict(
        string targetPath,
        string reason,
        string? expectedHash,
        string? actualHash) =>
        new()
        {
            Status = "conflict",
            File = targetPath,
            Reason = reason,
            ExpectedHash = expectedHash,
            ActualHash = actualHash
        };

    /// <summary>
    /// Hashes the UTF-8 bytes of value with SHA-256 and returns them as uppercase hex. Null hashes
    /// the same as an empty string.
    /// </summary>
    private static string ComputeSha256(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Picks the narrowest candidate section for the path, skipping plan-step instructions in any
    /// letter case. It sorts by source rank, then by shorter length. Returns null when no section
    /// matches.
    /// </summary>
    private static CodeContextSection? ResolveSourceSection(
        IReadOnlyList<CodeContextSection> sections,
        string targetPath)
    {
        return sections
            .Where(section => SectionMatchesTargetPath(section, targetPath))
            .Where(section => !string.Equals(
                section.Purpose,
                "plan_step_instructions",
                StringComparison.OrdinalIgnoreCase))
            .OrderBy(section => GetSourceSectionRank(section))
            .ThenBy(section => GetSectionLength(section))
            .FirstOrDefault();
    }

    /// <summary>
    /// Picks the widest view of the file. Whole-file sections come first, then file rank, then the
    /// longest content. Plan-step instructions are excluded the same way as in
    /// ResolveSourceSection.
    /// </summary>
    private static CodeContextSection? ResolveFileSection(
        IReadOnlyList<CodeContextSection> sections,
        string targetPath)
    {
        return sections
            .Where(section => SectionMatchesTargetPath(section, targetPath))
            .Where(section => !string.Equals(
                section.Purpose,
                "plan_step_instructions",
                StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(section => IsWholeFileSection(section))
            .ThenBy(section => GetFileSectionRank(section))
            .ThenByDescending(section => GetSectionLength(section))
            .FirstOrDefault();
    }

    /// <summary>
    /// Resolves the line range that edits may touch, trying tiers in order and returning the first
    /// hit. Confidence is 1.0 for exact range or content matches and for whole-file rewrites, 0.95
    /// for member metadata and 0.9 for multi-member file scope. Null means no tier could bound the
    /// edit.
    /// </summary>
    private static PatchTarget? ResolvePatchTarget(
        AgentIntent intent,
        string targetPath,
        CodeContextSection sourceSection,
        CodeContextSection fileSection,
        IReadOnlyList<ComparableLine> fileLines,
        int fileBaseLine)
    {
        // ---- Tier 0: Source section has valid line metadata → trust it directly ----
        if (sourceSection.StartLine.HasValue && sourceSection.EndLine.HasValue)
        {
            // A broad intent skips range trust and takes the whole file, with the end line at
            // fileBaseLine plus the line count minus 1.
            if (ModifyScopeClassifier.IsBroadMultiMemberIntent(intent))
            {
                return new PatchTarget(
                    fileBaseLine,
                    fileBaseLine + fileLines.Count - 1,
                    null,
                    fileSection.Purpose,
                    "file",
                    "multi-member-file-scope",
                    0.9,
                    true);
            }

            var sourceMember = ResolveSectionTargetMember(sourceSection);

            // Only trust the source section when its claimed line range actually agrees
            // with the declared section content — otherwise we are looking at a mis-set
            // offset and must fall through to the content-based resolver.
            if (SectionRangeAgreesWithContent(sourceSection))
            {
                // The anchor is checked against the file lines only when the source and file
                // sections are different objects for the same path. When they are the same object,
                // the range describes its own content.
                if (!ReferenceEquals(sourceSection, fileSection)
                    && ArePathsEquivalent(sourceSection.Path ?? targetPath, fileSection.Path ?? targetPath))
                {
                    ValidateExactAnchor(
                        fileLines,
                        fileBaseLine,
                        sourceSection.StartLine.Value,
                        sourceSection.EndLine.Value,
                        sourceSection.Content);
                }

                // The range is returned as given, so its numbers must already be in the file's
                // coordinates.
                return new PatchTarget(
                    sourceSection.StartLine.Value,
                    sourceSection.EndLine.Value,
                    sourceMember?.Name,
                    sourceSection.Purpose,
                    sourceMember?.Kind ?? "section",
                    "selected-range",
                    1.0,
                    true);
            }
        }

        // ---- Tier 1: Resolve target by matching source section content against file lines ----
        var sourceContentTarget = TryResolveTargetBySourceContent(
            sourceSection,
            fileLines,
            fileBaseLine,
            fileSection.Purpose);
        if (sourceContentTarget.HasValue)
        {
            return sourceContentTarget;
        }

        // ---- Tier 2: Whole-file rewrite path ----
        if (AllowsWholeFileRewrite(intent))
        {
            // A whole-file rewrite keeps the source section's target member name and kind when one
            // resolves, otherwise kind "file".
            var wholeFileMember = ResolveSectionTargetMember(sourceSection);
            return new PatchTarget(
                fileBaseLine,
                fileBaseLine + fileLines.Count - 1,
                wholeFileMember?.Name,
                fileSection.Purpose,
                wholeFileMember?.Kind ?? "file",
                "whole-file",
                1.0,
                true);
        }

        // ---- Tier 3: Multi-member file scope ----
        if (IsBroadMultiMemberIntent(intent))
        {
            return new PatchTarget(
                fileBaseLine,
                fileBaseLine + fileLines.Count - 1,
                null,
                fileSection.Purpose,
                "file",
                "multi-member-file-scope",
                0.9,
                true);
        }

        // ---- Tier 4: Metadata-based member resolution (pre-extracted structured members) ----
        var availableMembers = intent.RelevantSections
            .Where(section => SectionMatchesTargetPath(section, targetPath))
            .SelectMany(section => section.Members)
            .Where(member => member.StartLine is not null && member.EndLine is not null)
            .Where(member => string.Equals(member.Kind, "method", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(member.Kind, "function", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(member.Kind, "constructor", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // Only methods, functions and constructors with both start and end lines are candidates
        // here. ResolveTargetMember picks among them from the intent.
        var resolvedTarget = ResolveTargetMember(intent, availableMembers);
        if (resolvedTarget is not null)
        {
            return new PatchTarget(
                resolvedTarget.Value.StartLine,
                resolvedTarget.Value.EndLine,
                resolvedTarget.Value.Name,
                fileSection.Purpose,
                resolvedTarget.Value.Kind,
                "member-metadata",
                0.95,
                true);
        }

        // ---- Tier 5: Name-driven signature search — last-resort bounded recovery ----
        var nameSearchTarget = TryResolveTargetByNameSearch(intent, fileLines, fileBaseLine, fileSection.Purpose);
        // Name search runs last because it relies on signatures rather than on content already
        // seen.
        if (nameSearchTarget.HasValue)
        {
            return nameSearchTarget;
        }

        return null;
    }

    /// <summary>
    /// Resolves a patch target by matching the source section's content against the
    /// actual file lines. This ensures the anchor is FOUND in the file rather than guessed.
    ///
    /// Algorithm:
    /// 1. Convert source section content to comparable lines.
    /// 2. Slide a window of the same size across the whole file.
    /// 3. When exactly one whole-block match is found, return it as the target range;
    ///    no match or more than one match yields no target.
    /// </summary>
    private static PatchTarget? TryResolveTargetBySourceContent(
        CodeContextSection sourceSection,
        IReadOnlyList<ComparableLine> fileLines,
        int fileBaseLine,
        string? purpose)
    {
        // A blank section has no lines to search for, so this resolver gives up and the next tier
        // is tried.
        if (string.IsNullOrWhiteSpace(sourceSection.Content))
        {
            return null;
        }

        var sourceLines = CreateComparableLines(sourceSection.Content);
        // A source longer than the file can never fit, and the loop bound below would otherwise go
        // negative.
        if (sourceLines.Count == 0 || sourceLines.Count > fileLines.Count)
        {
            return null;
        }

        // The search runs over every window start from 0 to fileLines.Count minus
        // sourceLines.Count. For example, 3 source lines in a 10-line file try starts 0 through 7.
        var matchIndex = -1;
        for (var start = 0; start <= fileLines.Count - sourceLines.Count; start++)
        {
            var isMatch = true;
            for (var offset = 0; offset < sourceLines.Count; offset++)
            {
                if (!string.Equals(
                        fileLines[start + offset].Comparable,
                        sourceLines[offset].Comparable,
                        StringComparison.Ordinal))
                {
                    isMatch = false;
                    break;
                }
            }

            if (isMatch)
            {
                // A second match returns null at once, so a block repeated in the file is never
                // bound to either copy.
                if (matchIndex >= 0)
                {
                    // Multiple identical matches — ambiguous, cannot resolve safely
                    return null;
                }
                matchIndex = start;
            }
        }

        if (matchIndex < 0)
        {
            return null;
        }

        var targetStartLine = fileBaseLine + matchIndex;
        var targetEndLine = fileBaseLine + matchIndex + sourceLines.Count - 1;
        var targetMember = ResolveSectionTargetMember(sourceSection)
                          ?? ResolveSingleStructuredMember(sourceSection.Members);

        return new PatchTarget(
            targetStartLine,
            targetEndLine,
            targetMember?.Name,
            sourceSection.Purpose ?? purpose,
            targetMember?.Kind ?? "section",
            "source-content",
            1.0,
            true);
    }

    /// <summary>
    /// When two sections share the same file path (e.g. file_snapshot and file_structure),
    /// keep the source section as long as it contains the literal search-block lines of every
    /// edit; otherwise fall back to the file section, which is the more likely snapshot
    /// for byte-level patching.
    /// </summary>
    private static CodeContextSection ResolveValidationSourceSection(
        CodeContextSection sourceSection,
        CodeContextSection fileSection,
        IReadOnlyList<ModifyEdit> edits)
    {
        // When one object serves as both source and file section, nothing needs comparing.
        if (ReferenceEquals(sourceSection, fileSection))
        {
            return sourceSection;
        }

        var sourceLines = CreateComparableLines(sourceSection.Content);
        // The source's own start line sets the coordinates of occurrences. A missing start line
        // counts as 1. Only the number of occurrences is used below.
        var sourceBaseLine = sourceSection.StartLine ?? 1;

        // If any edit's search block is not resolvable in the source section, the source is stale.
        foreach (var edit in edits)
        {
            if (string.IsNullOrWhiteSpace(edit.Search))
            {
                continue;
            }

            // One edit whose search block is absent from the source is enough to prefer the file
            // section. Blank searches are ignored.
            var occurrences = FindSearchBlockOccurrences(edit.Search, sourceLines, sourceBaseLine);
            if (occurrences.Count == 0)
            {
                return fileSection;
            }
        }

        return sourceSection;
    }

    /// <summary>
    /// Computes the union [minLine, maxLine] covered by every edit's search block when each one matches
    /// exactly once in the file. Returns null when any edit anchor does not resolve cleanly, so the caller
    /// falls back to its heuristic target selection.
    /// </summary>
    private static PatchTarget? ResolveBoundaryFromEditAnchors(
        IReadOnlyList<ModifyEdit> edits,
        IReadOnlyList<ComparableLine> fileLines,
        int fileBaseLine,
        string? purpose)
    {
        // No edits means there is no anchor to span, so the caller uses its other selection.
        if (edits.Count == 0)
        {
            return null;
        }

        var minLine = int.MaxValue;
        var maxLine = int.MinValue;

        foreach (var edit in edits)
        {
            // Unlike the widening and validation helpers, a blank search here is not skipped. It
            // cancels the whole span.
            if (string.IsNullOrWhiteSpace(edit.Search))
            {
                return null;
            }

            var occurrences = FindSearchBlockOccurrences(edit.Search, fileLines, fileBaseLine);
            if (occurrences.Count != 1)
            {
                return null;
            }

            minLine = Math.Min(minLine, occurrences[0].Start);
            maxLine = Math.Max(maxLine, occurrences[0].End);
        }

        if (minLine > maxLine)
        {
            return null;
        }

        return new PatchTarget(minLine, maxLine, null, purpose, "file", "edit-anchored-span", 0.9, true);
    }

    /// <summary>
    /// Checks that each uniquely anchored edit falls inside the boundary. When one does not, the
    /// boundary jumps to the whole file rather than to the union of edits. Any non-unique search
    /// block returns the boundary unchanged.
    /// </summary>
    private static PatchTarget WidenBoundaryToCoverEdits(
        PatchTarget boundary,
        IReadOnlyList<ModifyEdit> edits,
        IReadOnlyList<ComparableLine> fileLines,
        int fileBaseLine)
    {
        var widened = false;

        foreach (var edit in edits)
        {
            if (string.IsNullOrWhiteSpace(edit.Search))
            {
                continue;
            }

            var occurrences = FindSearchBlockOccurrences(edit.Search, fileLines, fileBaseLine);
            if (occurrences.Count != 1)
            {
                return boundary;
            }

            var (start, end) = occurrences[0];
            if (start < boundary.StartLine || end > boundary.EndLine)
            {
                widened = true;
            }
        }

        if (!widened)
        {
            return boundary;
        }

        // The with expression keeps the member name, purpose, kind and confidence. Only the range
        // and the strategy label change.
        return boundary with
        {
            StartLine = fileBaseLine,
            EndLine = fileBaseLine + fileLines.Count - 1,
            Strategy = "edit-anchored-file-scope"
        };
    }

    /// <summary>
    /// Lists every place where the search lines appear as consecutive file lines, as absolute start
    /// and end lines. Overlapping matches are all counted. For example, a search of two "}" lines
    /// inside three consecutive "}" lines matches twice.
    /// </summary>
    private static List<(int Start, int End)> FindSearchBlockOccurrences(
        string search,
        IReadOnlyList<ComparableLine> fileLines,
        int fileBaseLine)
    {
        var matches = new List<(int, int)>();
        var searchLines = CreateComparableLines(search);
        // An empty search, or one longer than the file, yields an empty list. Callers read that as
        // "not found".
        if (searchLines.Count == 0 || searchLines.Count > fileLines.Count)
        {
            return matches;
        }

        for (var start = 0; start <= fileLines.Count - searchLines.Count; start++)
        {
            var isMatch = true;
            for (var offset = 0; offset < searchLines.Count; offset++)
            {
                if (!string.Equals(
                        fileLines[start + offset].Comparable,
                        searchLines[offset].Comparable,
                        StringComparison.Ordinal))
                {
                    isMatch = false;
                    break;
                }
            }

            if (isMatch)
            {
                // fileBaseLine shifts the window index into the caller's line numbering.
                matches.Add((fileBaseLine + start, fileBaseLine + start + searchLines.Count - 1));
            }
        }

        return matches;
    }

    /// <summary>
    /// Confirms that a source section's internal line range is self-consistent,
    /// i.e. its Content actually spans StartLine-EndLine in whatever coordinate system
    /// the caller supplied them in. This does NOT verify that the range rebases cleanly
    /// onto the live file — only that the section is internally well-formed.
    /// </summary>
    private static bool SectionRangeAgreesWithContent(CodeContextSection section)
    {
        if (!section.StartLine.HasValue || !section.EndLine.HasValue)
        {
            return false;
        }

        // An inverted range gives a span of zero or less and is rejected before the lines are
        // counted.
        var spanLength = section.EndLine.Value - section.StartLine.Value + 1;
        if (spanLength <= 0)
        {
            return false;
        }

        // Only the line count is compared, not the text. For example, StartLine 10 with EndLine 14
        // needs exactly 5 content lines.
        var sectionLines = CreateComparableLines(section.Content);
        return sectionLines.Count == spanLength;
    }
}
