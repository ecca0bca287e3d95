/*
 * Turns a set of LLM modify edits into a patch plan for a single file. It picks one canonical
 * target path and rejects edits that leave the allowed scope. It gathers source context, reading
 * the live file from the repository root when the supplied sections are missing or unresolved. It
 * then checks the on-disk file against the snapshot the edits were made from, attempting a rebase
 * before reporting a conflict. Finally it anchors the edits inside a member boundary and returns a
 * plan, a no-change result or a conflict. Helpers detect new-file creation requests, render a
 * new-file unified diff, build result records and resolve paths under the repository root.
 */
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Core.Agent;

public sealed partial class DiffService : IDiffService
{
    /// <summary>
    /// Every rejection (multiple targets, missing path, out-of-scope target, no usable context, no
    /// anchor, anchor failure) is thrown as InvalidOperationException. Otherwise it returns a
    /// conflict result, a no-change result or a plan, and all three set FallbackRequired to false.
    /// </summary>
    private PatchPlanBuildResult BuildPatchPlan(AgentIntent intent, IReadOnlyList<ModifyEdit> edits)
    {
        // Primary: scan-time target path from the intent
        var scanPath = NormalizePath(intent.TargetPath);

        // Fallback: first relevant section's path when scan-time TargetPath is null.
        if (scanPath is null)
        {
            // NormalizePath may still yield null here, so scanPath stays null when neither the
            // intent nor any section carries a path.
            scanPath = NormalizePath(
                intent.RelevantSections
                    .FirstOrDefault(section => !string.IsNullOrWhiteSpace(section.Path))
                    ?.Path);
        }

        // This scan-time scope is kept separate from the edit targets for the scope checks and log
        // messages below.
        var intentTargetPath = scanPath;

        // editTargetSet: all distinct target paths spanned by the LLM edits
        var editTargetSet = edits
            .Select(edit => NormalizePath(edit.TargetPath))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // A multi-file LLM result is acceptable only for scaffold intents.
        // For anything else it is rejected.
        if (editTargetSet.Length > 1)
        {
            // A missing CanonicalEnvelope passes a null kind to the classifier.
            var allowMultiTarget = CanonicalIntentClassifier.IsScaffoldIntentKind(intent.CanonicalEnvelope?.Intent.Kind);

            if (!allowMultiTarget)
            {
                throw new InvalidOperationException("Modify result contains multiple file changes.");
            }
        }

        // Canonical target = first distinct LLM target path, or scan-time path
        var canonicalTargetPathRaw = editTargetSet.FirstOrDefault() ?? intentTargetPath
            ?? throw new InvalidOperationException("Modify request is missing targetPath.");

        // Resolve the candidate path against the relevant sections.
        var canonicalTargetPath = ResolveCanonicalTargetPath(
            canonicalTargetPathRaw,
            intent.RelevantSections);

        // The comparison is ordinal, so a resolution that only changes letter case is still
        // logged.
        if (!string.Equals(canonicalTargetPathRaw, canonicalTargetPath, StringComparison.Ordinal))
        {
            _logger.LogInformation(
                "BuildPatchPlan target path resolved. original={OriginalTargetPath} canonical={CanonicalTargetPath} intentTarget={IntentTargetPath} editTargetCount={EditTargetCount} relevantSections={RelevantSectionCount}",
                canonicalTargetPathRaw,
                canonicalTargetPath,
                intentTargetPath ?? "<none>",
                editTargetSet.Length,
                intent.RelevantSections.Count);
        }

        // When the resolved target matches any investigated section path, an edit may name a file
        // other than the scan-time path and still be accepted below.
        var targetResolvedFromRelevantSections = intent.RelevantSections.Any(section =>
            !string.IsNullOrWhiteSpace(section.Path) &&
            ArePathsEquivalent(section.Path, canonicalTargetPath));

        // All three conditions must hold to reject. For example, with scan path a/A.cs, an edit on
        // b/B.cs and sections only for a/A.cs, the request throws. If a section for b/B.cs also
        // exists, it is accepted. With no scan path at all, this check never rejects.
        if (!string.IsNullOrWhiteSpace(intentTargetPath) &&
            !ArePathsEquivalent(canonicalTargetPath, intentTargetPath) &&
            !targetResolvedFromRelevantSections)
        {
            _logger.LogWarning(
                "BuildPatchPlan rejected due to target path mismatch. canonicalTarget={CanonicalTargetPath} intentTarget={IntentTargetPath} (not among {SectionCount} investigated files)",
                canonicalTargetPath,
                intentTargetPath,
                intent.RelevantSections.Count);
            throw new InvalidOperationException(
                "Modify result contains an edit targeting a different file than the current execution scope.");
        }

        if (targetResolvedFromRelevantSections)
        {
            // When there is no scan path, the fallback makes both sides equal, so nothing is
            // logged.
            if (!ArePathsEquivalent(canonicalTargetPath, intentTargetPath ?? canonicalTargetPath))
            {
                _logger.LogInformation(
                    "BuildPatchPlan accepted an investigation-localized target that differs from the scan-time scope. target={CanonicalTargetPath} scanScope={IntentTargetPath}",
                    canonicalTargetPath,
                    intentTargetPath ?? "<none>");
            }
        }

        // Sections without content and repository-map sections cannot supply code lines, so they
        // are dropped before source resolution.
        var relevantSections = intent.RelevantSections
            .Where(section => !string.IsNullOrWhiteSpace(section.Content))
            .Where(section => !string.Equals(section.Purpose, "repository_map", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        if (relevantSections.Length == 0)
        {
            // Hydration reads the whole live file and becomes the only section. If it fails, the
            // request cannot continue.
            var hydratedSection = TryHydrateTargetFileSection(canonicalTargetPath);
            if (hydratedSection is not null)
            {
                relevantSections = [hydratedSection];
                _logger.LogInformation(
                    "Hydrated missing modify source context from repository snapshot. targetPath={TargetPath}",
                    canonicalTargetPath);
            }
            else
            {
                _logger.LogWarning(
                    "BuildPatchPlan failed: no relevant sections and hydration failed. targetPath={TargetPath} objective={Objective}",
                    canonicalTargetPath,
                    intent.Objective);
                throw new InvalidOperationException("Modify request is missing usable source code context.");
            }
        }

        // Source and file sections are resolved independently, so either, both or neither may be
        // missing.
        var sourceSection = ResolveSourceSection(relevantSections, canonicalTargetPath);
        var fileSection = ResolveFileSection(relevantSections, canonicalTargetPath);
        if (sourceSection is null || fileSection is null)
        {
            // At most eight section paths are sampled to keep the log entry bounded.
            var sampleSectionPaths = relevantSections
                .Select(section => section.Path)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Take(8)
                .ToArray();

            _logger.LogInformation(
                "BuildPatchPlan section resolution incomplete. targetPath={TargetPath} sourceMissing={SourceMissing} fileMissing={FileMissing} sectionCount={SectionCount} sampleSectionPaths={SectionPaths}",
                canonicalTargetPath,
                sourceSection is null,
                fileSection is null,
                relevantSections.Length,
                sampleSectionPaths);
        }
        // This second hydration fills only the missing slot because of ??=, so a resolved section
        // is never overwritten.
        if (sourceSection is null || fileSection is null)
        {
            var hydratedSection = TryHydrateTargetFileSection(canonicalTargetPath);
            if (hydratedSection is not null)
            {
                sourceSection ??= hydratedSection;
                fileSection ??= hydratedSection;
                _logger.LogInformation(
                    "Hydrated unresolved modify source/file section from repository snapshot. targetPath={TargetPath}",
                    canonicalTargetPath);
            }
        }

        // A missing file section can still be recovered from the source section, but a missing
        // source section cannot.
        if (sourceSection is null)
        {
            _logger.LogWarning(
                "BuildPatchPlan failed: sourceSection unresolved after hydration. targetPath={TargetPath}",
                canonicalTargetPath);
            throw new InvalidOperationException("Modify request is missing usable source code context.");
        }

        fileSection ??= sourceSection;

        // The live context re-reads the file from disk. Anchoring then runs against the current
        // disk content rather than the collected snapshot.
        var liveContext = ResolveLivePatchContext(
            intent,
            canonicalTargetPath,
            sourceSection,
            fileSection,
            edits);
        // A conflict stops planning with no patch plan. The line count comes from the live content
        // when the read succeeded, or from the expected section when it failed.
        if (liveContext.Conflict is not null)
        {
            return new PatchPlanBuildResult(
                PatchPlan: null,
                SourceSection: liveContext.SourceSection,
                FallbackRequired: false,
                FallbackReason: null,
                NoChangesDetected: false,
                NoChangesReason: null,
                AnchorStrategy: "snapshot-conflict",
                AnchorConfidence: 0,
                FileLineCount: CountLines(liveContext.FileSection.Content),
                Conflict: liveContext.Conflict);
        }

        // The source section may be a rebased one; the file section is now the live file snapshot.
        sourceSection = liveContext.SourceSection;
        fileSection = liveContext.FileSection;

        // An empty list here leaves nothing to anchor edits against.
        var originalLines = CreateComparableLines(fileSection.Content);
        if (originalLines.Count == 0)
        {
            _logger.LogWarning(
                "BuildPatchPlan failed: resolved file section is empty. targetPath={TargetPath} sectionPurpose={SectionPurpose} startLine={StartLine} endLine={EndLine}",
                canonicalTargetPath,
                fileSection.Purpose ?? "<none>",
                fileSection.StartLine,
                fileSection.EndLine);
            throw new InvalidOperationException("Modify request is missing usable source code context.");
        }

        // After a non-conflict live context, the file section always comes from the live snapshot,
        // whose StartLine is 1. The fallback only matters for sections without a start line.
        var startLineBase = fileSection.StartLine ?? 1;
        // Intent-based resolution is tried first. Edit anchors are the second choice, and only
        // when both yield null does the request fail.
        var patchTarget = ResolvePatchTarget(intent, canonicalTargetPath, sourceSection, fileSection, originalLines, startLineBase)
            ?? ResolveBoundaryFromEditAnchors(edits, originalLines, startLineBase, fileSection.Purpose)
            ?? throw new InvalidOperationException("Modify request could not be anchored to a specific method or function.");

        // Widen the boundary so it covers every edit's anchor before scope validation.
        patchTarget = WidenBoundaryToCoverEdits(patchTarget, edits, originalLines, startLineBase);

        // Method and symbol catalogs are built from the same input: the file content plus the
        // Members of every section matching the target path.
        var methodCatalog = _methodCatalogService.ExtractMethods(
            canonicalTargetPath,
            fileSection.Content,
            startLineBase,
            relevantSections
                .Where(section => SectionMatchesTargetPath(section, canonicalTargetPath))
                .SelectMany(section => section.Members)
                .ToArray());

        var symbolCatalog = _methodCatalogService.ExtractSymbols(
            canonicalTargetPath,
            fileSection.Content,
            startLineBase,
            relevantSections
                .Where(section => SectionMatchesTargetPath(section, canonicalTargetPath))
                .SelectMany(section => section.Members)
                .ToArray());

        // The engine receives the display form of each line, the widened boundary as its scope,
        // the edits and both catalogs.
        var anchorResult = _anchorModificationEngine.Apply(
            canonicalTargetPath,
            originalLines.Select(line => line.Display).ToArray(),
            startLineBase,
            new AnchorScope(patchTarget.StartLine, patchTarget.EndLine),
            edits,
            methodCatalog,
            symbolCatalog);

        // Null failure reason or diagnostic values concatenate as empty text in the exception
        // message.
        if (!anchorResult.Succeeded)
        {
            _logger.LogWarning(
                "BuildPatchPlan anchor apply failed. targetPath={TargetPath} failureReason={FailureReason} failureDiagnostic={FailureDiagnostic} boundaryStart={BoundaryStart} boundaryEnd={BoundaryEnd}",
                canonicalTargetPath,
                anchorResult.FailureReason ?? "<none>",
                anchorResult.FailureDiagnostic ?? "<none>",
                patchTarget.StartLine,
                patchTarget.EndLine);
            throw new InvalidOperationException(
                "Modify edit targets could not be matched within the provided boundary: "
                + anchorResult.FailureReason + ". " + anchorResult.FailureDiagnostic);
        }

        // If there were edits but none changed anything, the request is reported as a no-change
        // result. An empty edit list falls through and builds a plan.
        if (anchorResult.AppliedCount == 0 && edits.Count > 0)
        {
            // No plan is built. The result reports the exact-anchor strategy with full confidence
            // and the original line count.
            return new PatchPlanBuildResult(
                PatchPlan: null,
                SourceSection: sourceSection,
                FallbackRequired: false,
                FallbackReason: null,
                NoChangesDetected: true,
                NoChangesReason: "No changes were required inside the provided boundary.",
                AnchorStrategy: "exact-anchor",
                AnchorConfidence: 1,
                FileLineCount: originalLines.Count);
        }

        // Each updated line is paired with a copy stripped of trailing spaces and tabs, the same
        // shape as the original comparable lines.
        var updatedLines = anchorResult.UpdatedLines
            .Select(line => new ComparableLine(line, line.TrimEnd(' ', '\t')))
            .ToArray();

        // The original slice ends at the pre-edit boundary. The new slice ends at the engine's
        // UpdatedBoundaryEndLine, which moves when edits add or remove lines inside the boundary.
        var editableOriginalLines = SliceLines(originalLines, patchTarget.StartLine, patchTarget.EndLine, startLineBase);
        var editableNewLines = SliceLines(updatedLines, patchTarget.StartLine, anchorResult.UpdatedBoundaryEndLine, startLineBase);

        // Engine results override the pre-anchor target only where present: the first resolved
        // anchor name, a non-null strategy and a positive confidence. ExactMatch requires both
        // sides to be exact.
        var refinedTarget = patchTarget with
        {
            MemberName = anchorResult.ResolvedAnchorNames.FirstOrDefault() ?? patchTarget.MemberName,
            Strategy = anchorResult.Strategy ?? patchTarget.Strategy,
            Confidence = anchorResult.Confidence > 0 ? anchorResult.Confidence : patchTarget.Confidence,
            ExactMatch = anchorResult.ExactMatch && patchTarget.ExactMatch
        };

        // The section stored in the plan and the result is chosen from both sections and the
        // edits, not simply the source section.
        var validationSourceSection = ResolveValidationSourceSection(sourceSection, fileSection, edits);

        // The final argument records whether the intent allows the whole file to be rewritten.
        var plan = new PatchPlan(
            canonicalTargetPath,
            validationSourceSection,
            startLineBase,
            originalLines,
            updatedLines,
            anchorResult.AppliedEdits,
            editableOriginalLines,
            editableNewLines,
            refinedTarget,
            AllowsWholeFileRewrite(intent));

        return new PatchPlanBuildResult(
            plan,
            validationSourceSection,
            FallbackRequired: false,
            FallbackReason: null,
            NoChangesDetected: false,
            NoChangesReason: null,
            AnchorStrategy: refinedTarget.Strategy,
            AnchorConfidence: refinedTarget.Confidence,
            FileLineCount: originalLines.Count);
    }

    private CodeContextSection? TryHydrateTargetFileSection(string targetPath)
    {
        if (!TryReadLiveFileContent(targetPath, out var content, out var reason) || string.IsNullOrWhiteSpace(content))
        {
            _logger.LogWarning(
                "Hydration from live file failed. targetPath={TargetPath} reason={Reason}",
                targetPath,
                reason);
            return null;
        }

        _logger.LogInformation(
            "Hydration from live file succeeded. targetPath={TargetPath} lineCount={LineCount}",
            targetPath,
            CountLines(content));
        return new CodeContextSection
        {
            Path = targetPath,
            Purpose = "runtime_file_snapshot",
            StartLine = 1,
            EndLine = CountLines(content),
            Content = content,
            Members = []
        };
    }

    /// <summary>
    /// Returns true only for exactly one edit with a resolvable path, an empty Search and a
    /// non-empty Replace. No content section may exist for that path, the path must resolve under
    /// the repository root, and the file must not be found on disk. The out values are empty
    /// whenever it returns false.
    /// </summary>
    private bool IsNewFileCreateRequest(
        AgentIntent intent,
        IReadOnlyList<ModifyEdit> edits,
        out string targetPath,
        out string content)
    {
        targetPath = string.Empty;
        content = string.Empty;

        if (edits.Count != 1)
        {
            return false;
        }

        var edit = edits[0];
        // The edit's own path wins; the intent path is used only when the edit's path normalizes
        // to null.
        var normalizedTargetPath = NormalizePath(edit.TargetPath) ?? NormalizePath(intent.TargetPath);
        if (string.IsNullOrWhiteSpace(normalizedTargetPath) ||
            !string.IsNullOrWhiteSpace(edit.Search) ||
            string.IsNullOrWhiteSpace(edit.Replace))
        {
            return false;
        }

        var hasSourceSection = intent.RelevantSections.Any(section =>
            !string.IsNullOrWhiteSpace(section.Content) &&
            !string.Equals(section.Purpose, "llm_investigation_final", StringComparison.OrdinalIgnoreCase) &&
            SectionMatchesTargetPath(section, normalizedTargetPath));
        // If the context already holds content for this path, the file is treated as existing,
        // even if no disk check has run. The investigation's conclusion, a section with no path,
        // is not the file's content.
        if (hasSourceSection)
        {
            return false;
        }

        if (!TryResolveTargetPathWithinRepositoryRoot(normalizedTargetPath, out _, out _))
        {
            return false;
        }

        // A failed existence check does not count as existing. Since the same root resolution
        // already succeeded just above, the check normally runs.
        if (TryTargetFileExists(normalizedTargetPath, out var exists, out _) && exists)
        {
            return false;
        }

        targetPath = normalizedTargetPath;
        // The whole Replace text becomes the new file's content, with line endings normalized.
        content = ModifyEditContentPolicy.NormalizeLineEndings(edit.Replace);
        return true;
    }

    /// <summary>
    /// The hunk length is the number of pieces from splitting on newline. For example, "a\nb\n"
    /// splits into three pieces, so the header reads +1,3 and the last added line is an empty "+".
    /// Empty content gives +1,1 with a single "+" line. Only trailing line breaks are trimmed, so
    /// that final "+" stays.
    /// </summary>
    private static string BuildNewFileUnifiedDiff(string path, string content)
    {
        var normalizedPath = path.Replace('\\', '/');
        var normalizedContent = ModifyEditContentPolicy.NormalizeLineEndings(content);
        var lines = normalizedContent.Split('\n');

        var builder = new System.Text.StringBuilder();
        builder.AppendLine("--- /dev/null");
        builder.AppendLine($"+++ b/{normalizedPath}");
        builder.AppendLine($"@@ -0,0 +1,{Math.Max(0, lines.Length)} @@");

        foreach (var line in lines)
        {
            builder.Append('+');
            builder.AppendLine(line);
        }

        return builder.ToString().TrimEnd('\r', '\n');
    }

    /// <summary>
    /// All diff and line counts are zero and ExactAnchorMatch is false. Only the file line count,
    /// strategy, confidence and reason are carried through.
    /// </summary>
    private static DiffGenerationResult CreateNoChangeResult(
        CodeContextSection sourceSection,
        int fileLineCount,
        string targetStrategy,
        double targetConfidence,
        string reason)
    {
        return new DiffGenerationResult(
            UnifiedDiff: null,
            SourceSection: sourceSection,
            UsedFullSectionFallback: false,
            HunkCount: 0,
            NoChangesDetected: true,
            IsPartialUpdate: false,
            PartialUpdateContent: null,
            FallbackRequired: false,
            FallbackReason: null,
            ExactAnchorMatch: false,
            AnchorStrategy: targetStrategy,
            AnchorConfidence: targetConfidence,
            OriginalLineCount: 0,
            UpdatedLineCount: 0,
            DiffLineCount: 0,
            ChangedOldLineCount: 0,
            ChangedNewLineCount: 0,
            FileLineCount: fileLineCount,
            HasStructureMismatch: false,
            HasDuplicatedBlocks: false,
            TargetMemberName: null,
            Conflict: null,
            NoChangesReason: reason);
    }

    /// <summary>
    /// Returns a result that signals a TOCTOU conflict — the target file's on-disk
    /// content has diverged from what the LLM saw at scan time. The conflict is
    /// carried in <see cref="DiffGenerationResult.Conflict"/>.
    /// </summary>
    private static DiffGenerationResult CreateConflictResult(
        CodeContextSection sourceSection,
        int fileLineCount,
        AgentConflictResult conflict)
    {
        // The strategy "snapshot-conflict" and confidence 0 match the values BuildPatchPlan puts
        // on its own conflict result.
        return new DiffGenerationResult(
            UnifiedDiff: null,
            SourceSection: sourceSection,
            UsedFullSectionFallback: false,
            HunkCount: 0,
            NoChangesDetected: false,
            IsPartialUpdate: false,
            PartialUpdateContent: null,
            FallbackRequired: false,
            FallbackReason: null,
            ExactAnchorMatch: false,
            AnchorStrategy: "snapshot-conflict",
            AnchorConfidence: 0,
            OriginalLineCount: 0,
            UpdatedLineCount: 0,
            DiffLineCount: 0,
            ChangedOldLineCount: 0,
            ChangedNewLineCount: 0,
            FileLineCount: fileLineCount,
            HasStructureMismatch: false,
            HasDuplicatedBlocks: false,
            TargetMemberName: null,
            Conflict: conflict);
    }

    /// <summary>
    /// Produce the live source/file sections used by patch anchoring.
    /// Reads the target file from disk; if the on-disk content no longer
    /// matches the snapshot the planner saw, tries a safe deterministic
    /// rebase first and only falls back to a TOCTOU conflict when that
    /// cannot be proven safely.
    /// </summary>
    private LivePatchContextResult ResolveLivePatchContext(
        AgentIntent intent,
        string targetPath,
        CodeContextSection sourceSection,
        CodeContextSection expectedFileSection,
        IReadOnlyList<ModifyEdit> edits)
    {
        // The hash is computed over normalized content, so differing line endings alone do not
        // change it.
        var expectedContent = ModifyEditContentPolicy.NormalizeLineEndings(expectedFileSection.Content);
        var expectedHash = ComputeSha256(expectedContent);

        // A read failure is reported as a conflict with an empty actual hash rather than thrown.
        // The caller then stops without a plan.
        if (!TryReadLiveFileContent(targetPath, out var liveContent, out var readError))
        {
            _logger.LogWarning(
                "Live patch context failed to read target file. targetPath={TargetPath} reason={Reason}",
                targetPath,
                readError);
            return new LivePatchContextResult(
                SourceSection: sourceSection,
                FileSection: expectedFileSection,
                Conflict: CreateConflict(
                    targetPath,
                    $"Snapshot verification failed: {readError}",
                    expectedHash,
                    actualHash: string.Empty));
        }

        var normalizedLive = ModifyEditContentPolicy.NormalizeLineEndings(liveContent);
        var actualHash = ComputeSha256(normalizedLive);

        // The live section reuses the expected section's Members, so member data collected from
        // the snapshot is kept alongside the fresh content.
        var liveFileSection = new CodeContextSection
        {
            Path = targetPath,
            Purpose = "runtime_file_snapshot",
            Content = normalizedLive,
            StartLine = 1,
            EndLine = CountLines(normalizedLive),
            Members = expectedFileSection.Members
        };

        // On a match, the original source section is kept and only the file section is swapped for
        // the live one.
        if (MatchesExpectedSnapshot(expectedFileSection, expectedContent, normalizedLive))
        {
            return new LivePatchContextResult(sourceSection, liveFileSection, Conflict: null);
        }

        // On a snapshot mismatch, a rebase is attempted first. If it succeeds, its source section
        // is used together with the live file section.
        var rebaseAttempt = TrySafeRebase(intent, targetPath, sourceSection, liveFileSection, edits);
        if (rebaseAttempt.Succeeded)
        {
            _logger.LogInformation(
                "Snapshot mismatch detected for {TargetPath}; safe deterministic rebase succeeded. expectedHash={ExpectedHash} actualHash={ActualHash}",
                targetPath,
                expectedHash,
                actualHash);
            return new LivePatchContextResult(rebaseAttempt.SourceSection, liveFileSection, Conflict: null);
        }

        // The rebase's own reason is reported when present; otherwise a generic re-plan message is
        // used.
        return new LivePatchContextResult(
            SourceSection: sourceSection,
            FileSection: liveFileSection,
            Conflict: CreateConflict(
                targetPath,
                rebaseAttempt.Reason ?? "Target file changed since context was collected. Re-plan is required.",
                expectedHash,
                actualHash));
    }

    /// <summary>
    /// Resolve the target path against the repository root and read its live content.
    /// Returns false when the path cannot be resolved (bad root, escaping path, etc.)
    /// or the file is missing/unreadable; <paramref name="reason"/> then describes why.
    /// </summary>
    private bool TryReadLiveFileContent(string targetPath, out string content, out string reason)
    {
        content = string.Empty;
        reason = string.Empty;

        // The root checks here mirror those in TryResolveTargetPathWithinRepositoryRoot. Reading,
        // however, resolves through TryResolveAbsoluteTargetPath with the snapshot.
        var snapshot = _repositoryIndexService.GetSnapshot();
        if (string.IsNullOrWhiteSpace(snapshot.RootPath))
        {
            reason = "Repository root path is unavailable.";
            return false;
        }

        var fullRootPath = Path.GetFullPath(snapshot.RootPath);
        if (!Directory.Exists(fullRootPath))
        {
            reason = "Repository root path does not exist.";
            return false;
        }

        if (!TryResolveAbsoluteTargetPath(snapshot, targetPath, fullRootPath, out var resolvedPath, out reason))
        {
            _logger.LogWarning(
                "TryReadLiveFileContent could not resolve path. targetPath={TargetPath} rootPath={RootPath} reason={Reason}",
                targetPath,
                fullRootPath,
                reason);
            return false;
        }

        try
        {
            // Any exception from reading is caught and its message becomes the reason. Successful
            // content is returned with normalized line endings.
            var rawContent = File.ReadAllText(resolvedPath);
            content = ModifyEditContentPolicy.NormalizeLineEndings(rawContent);
            _logger.LogInformation(
                "TryReadLiveFileContent resolved and loaded file. targetPath={TargetPath} absolutePath={AbsolutePath} lineCount={LineCount}",
                targetPath,
                resolvedPath.Replace('\\', '/'),
                CountLines(content));
            return true;
        }
        catch (Exception ex)
        {
            reason = $"Target file could not be read: {ex.Message}";
            _logger.LogWarning(
                ex,
                "TryReadLiveFileContent failed to read file. targetPath={TargetPath} absolutePath={AbsolutePath}",
                targetPath,
                resolvedPath);
            return false;
        }
    }

    /// <summary>
    /// The return value says whether the check could run at all; exists is meaningful only when it
    /// returns true.
    /// </summary>
    private bool TryTargetFileExists(string targetPath, out bool exists, out string reason)
    {
        exists = false;
        reason = string.Empty;

        if (!TryResolveTargetPathWithinRepositoryRoot(targetPath, out var absolutePath, out reason))
        {
            return false;
        }

        exists = File.Exists(absolutePath);
        return true;
    }

    /// <summary>
    /// On failure, reason names the first failing step: missing root, nonexistent root directory,
    /// empty target path, or whatever candidate resolution reports.
    /// </summary>
    private bool TryResolveTargetPathWithinRepositoryRoot(string targetPath, out string absolutePath, out string reason)
    {
        absolutePath = string.Empty;
        reason = string.Empty;
        var snapshot = _repositoryIndexService.GetSnapshot();
        if (string.IsNullOrWhiteSpace(snapshot.RootPath))
        {
            reason = "Repository root path is unavailable.";
            return false;
        }

        var fullRootPath = Path.GetFullPath(snapshot.RootPath);
        if (!Directory.Exists(fullRootPath))
        {
            reason = "Repository root path does not exist.";
            return false;
        }

        var normalizedTargetPath = NormalizePath(targetPath);
        if (string.IsNullOrWhiteSpace(normalizedTargetPath))
        {
            reason = "Target path is empty.";
            return false;
        }

        // requireExistingFile is false so that paths for files still to be created can be resolved.
        return TryResolveCandidatePath(fullRootPath, normalizedTargetPath, requireExistingFile: false, out absolutePath, out reason);
    }
}
