/*
 * Checks a model response, held in an ExecutionEnvelope, against the AgentIntent that produced it,
 * and returns a ValidationReport listing every problem found. Validate branches on the task type.
 * Plan, generate, fix and validate results get light content checks. Modify results run a deeper
 * chain: the raw JSON payload contract, each edit's path and search/replace text, the edits'
 * positions in the source text, and then a unified-diff parse that matches each hunk back to a
 * source section by line content and position. Apart from the two logging methods, the helpers are
 * static, and the logger is the only instance state.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Implements IAgentValidator. An instance keeps no per-call state beyond locals, and each Validate
/// call builds its own issue list.
/// </summary>
public sealed class Validator : IAgentValidator
{
    /// <summary>
    /// Action type names that mark content as an agent action payload. LooksLikeActionPayload
    /// compares the "type" of each entry in an "actions" array against this set, ignoring case, so
    /// "Create_File" matches as well.
    /// </summary>
    private static readonly HashSet<string> ActionPayloadTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "create_file",
        "modify_file",
        "append_file",
        "delete_file",
        "run_powershell",
        "read_file",
        "apply_diff"
    };
    /// <summary>
    /// Matches a unified-diff hunk header whose counts are optional. "@@ -3 +3,2 @@" yields
    /// oldStart 3, newStart 3, newCount 2 and an empty oldCount group, which ParseHunkCount turns
    /// into 1. Anything after the closing @@ is ignored.
    /// </summary>
    private static readonly Regex HunkHeaderPattern = new(
        @"^@@ -(?<oldStart>\d+)(,(?<oldCount>\d+))? \+(?<newStart>\d+)(,(?<newCount>\d+))? @@",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches trimmed content that is a single fenced block tagged codeforgeai-actions from start
    /// to end. The \b keeps a longer tag such as codeforgeai-actionsx from matching, and [\s\S]*
    /// lets the body span lines.
    /// </summary>
    private static readonly Regex ActionFencePattern = new(
        @"^\s*```codeforgeai-actions\b[\s\S]*```\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private readonly Microsoft.Extensions.Logging.ILogger<Validator> _logger;

    public Validator(Microsoft.Extensions.Logging.ILogger<Validator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Builds the report in three stages. Envelope-level failures (rejection or parse failure) are
    /// recorded first, the task-type switch then adds result-specific issues, and finally the
    /// outcome is logged. The switch still runs after an envelope failure, so a missing result can
    /// produce both a parse issue and a type-specific one. A TaskType without a case adds nothing
    /// beyond the envelope checks.
    /// </summary>
    public Models.ValidationReport Validate(Models.ExecutionEnvelope execution, Models.AgentIntent intent)
    {
        var issues = new List<string>();
        // Only the Modify branch sets flags. Each flag is set together with an issue, so flags
        // appear only in invalid reports.
        var issueKinds = Models.ValidationIssueKind.None;

        // A rejection that names a failure type takes precedence over the parse checks, and its
        // message becomes the issue; without a message the issue reads failureType=<type>. A
        // rejection without a failure type falls through to the parse check instead.
        if (execution.IsRejected && !string.IsNullOrWhiteSpace(execution.FailureType))
        {
            issues.Add(string.IsNullOrWhiteSpace(execution.FailureMessage)
                ? $"failureType={execution.FailureType}"
                : execution.FailureMessage);
        }
        else if (!execution.ParsedSuccessfully || execution.Result is null)
        {
            issues.Add(string.IsNullOrWhiteSpace(execution.ParseError)
                ? "Model response could not be parsed into the required JSON schema."
                : $"Model response could not be parsed: {execution.ParseError}");
        }

        switch (execution.TaskType)
        {
            case Models.TaskType.Plan:
                // A null or differently typed result fails this pattern, so the plan rules run
                // only on a real PlanResult.
                if (execution.Result is not Models.PlanResult plan)
                {
                    issues.Add("Plan result is missing.");
                    break;
                }

                // PlanValidationRules decides the plan-specific issues from the plan and the
                // intent; their strings are appended unchanged.
                issues.AddRange(PlanValidationRules.Validate(plan, intent));
                break;

            case Models.TaskType.Generate:
                if (execution.Result is not Models.GenerateResult generate)
                {
                    issues.Add("Generate result requires non-empty content.");
                    break;
                }

                // GenerateResponseContractPolicy decides from the task type and intent whether
                // structured blocks are required. When they are required, Content may be empty;
                // when they are not, non-empty Content is mandatory.
                var requiresStructuredBlocks = GenerateResponseContractPolicy.RequiresStructuredBlocks(execution.TaskType, intent);
                if (requiresStructuredBlocks)
                {
                    var structuredIssues = ValidateStructuredGenerateResult(generate);
                    if (structuredIssues.Length > 0)
                    {
                        issues.AddRange(structuredIssues);
                        // Stops at the first set of block issues, so the action-payload check
                        // below is skipped for a result that is already rejected.
                        break;
                    }
                }
                else if (string.IsNullOrWhiteSpace(generate.Content))
                {
                    issues.Add("Generate result requires non-empty content.");
                    break;
                }

                // Even well-formed content is rejected when it is really an action payload: a
                // fenced actions block, or JSON carrying a known action type.
                if (!string.IsNullOrWhiteSpace(generate.Content) && LooksLikeActionPayload(generate.Content))
                {
                    issues.Add("Generate result returned an action payload instead of user-facing content.");
                }
                break;

            case Models.TaskType.Fix:
                // A missing result, a result that is not a FixResult, and blank content all
                // produce the same single issue.
                if (execution.Result is not Models.FixResult fix || string.IsNullOrWhiteSpace(fix.Content))
                {
                    issues.Add("Fix result requires non-empty content.");
                }
                else if (LooksLikeActionPayload(fix.Content))
                {
                    issues.Add("Fix result returned an action payload instead of user-facing content.");
                }
                break;

            case Models.TaskType.Modify:
                if (execution.Result is not Models.ModifyResult modify)
                {
                    // A rejected envelope already has its failure message from the top of the
                    // method. The missing-result issue and the Unparseable flag are therefore
                    // added only when the envelope was not rejected.
                    if (!execution.IsRejected)
                    {
                        issues.Add("Modify result is missing.");
                        issueKinds |= Models.ValidationIssueKind.Unparseable;
                    }
                    break;
                }
                else if (modify.Conflict is not null)
                {
                    // A conflict report replaces edits entirely. Once Conflict is set, only the
                    // conflict fields are checked and every remaining modify check is skipped.
                    var expectedPath = ResolveExpectedTargetPath(execution, intent);
                    issues.AddRange(ValidateConflictResult(modify.Conflict, expectedPath, intent));
                    break;
                }

                // This is the one accepted no-op: no edits plus a no_change_reason of
                // already_satisfied (trimmed, any case) ends validation with no issue.
                if ((modify.Edits == null || modify.Edits.Count == 0)
                    && string.Equals(modify.NoChangeReason?.Trim(), "already_satisfied", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                if (modify.Edits == null || modify.Edits.Count == 0)
                {
                    issues.Add("Modify result must include edits.");
                }

                // When FallbackRequired is set, no anchor, diff or payload check runs, and only
                // the missing-edits issue above can apply.
                if (!modify.FallbackRequired)
                {
                    // An inexact anchor is tolerated in two cases: when diff generation has
                    // already reported its own error (added further below), or when
                    // IsTrustworthyAnchor accepts the strategy and confidence.
                    if (!modify.ExactAnchorMatch
                        && string.IsNullOrWhiteSpace(modify.DiffGenerationError)
                        && !IsTrustworthyAnchor(modify))
                    {
                        issues.Add("Modify result could not be anchored exactly to the original file content.");
                        issueKinds |= Models.ValidationIssueKind.AnchorMismatch;
                    }

                    if (modify.NoChangesDetected)
                    {
                        issues.Add("Modify result produced no file changes within the provided boundary.");
                    }
                    else
                    {
                        // The target path and the locked snippet are resolved once here and passed
                        // down. The payload contract, the diagnostics and the diff checks
                        // therefore all judge against the same expectations.
                        var expectedTargetPath = ResolveExpectedTargetPath(execution, intent);
                        var expectedSearchSnippet = ResolveExpectedSearchSnippet(execution, intent, expectedTargetPath);
                        // Payload contract issues are computed once and reused by every branch
                        // below, including ValidateModifyPayload, which would otherwise compute
                        // them again.
                        var payloadIssues = ValidateModifyPayloadContract(execution.RawPayload, modify, intent, expectedTargetPath, expectedSearchSnippet).ToArray();
                        LogLockedSnippetMismatchDiagnostics(execution, modify, intent, payloadIssues);

                        // When diff generation failed there is no diff to check, so only the
                        // payload issues plus that error are reported.
                        if (!string.IsNullOrWhiteSpace(modify.DiffGenerationError))
                        {
                            issues.AddRange(payloadIssues);
                            issues.Add($"Modify result could not be converted into a diff: {modify.DiffGenerationError}");
                        }
                        else if (modify.IsPartialUpdate)
                        {
                            // A partial update has no diff to parse and is judged by the payload
                            // contract alone.
                            issues.AddRange(payloadIssues);
                        }
                        else
                        {
                            if (modify.HasStructureMismatch)
                            {
                                issues.Add("Modify result has a structure mismatch for the targeted block.");
                                issueKinds |= Models.ValidationIssueKind.AnchorMismatch;
                            }

                            if (modify.HasDuplicatedBlocks)
                            {
                                issues.Add("Modify result contains duplicated code blocks.");
                            }

                            // A blank diff at this point means the edits could not be rendered.
                            // Otherwise the diff itself is parsed and matched against the source.
                            if (string.IsNullOrWhiteSpace(modify.Diff))
                            {
                                issues.Add("Modify result could not be converted into a diff.");
                            }
                            else
                            {
                                issues.AddRange(ValidateModifyPayload(
                                    execution.RawPayload,
                                    modify,
                                    intent,
                                    payloadIssues,
                                    expectedTargetPath,
                                    expectedSearchSnippet));
                            }
                        }
                    }
                }
                break;

            case Models.TaskType.Validate:
                if (execution.Result is not Models.ValidationResult validation)
                {
                    issues.Add("Validate result is missing.");
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(validation.Content))
                    {
                        issues.Add("Validate result requires non-empty content.");
                    }

                    if (validation.Issues == null)
                    {
                        issues.Add("Validate result must include an issues array.");
                    }
                }
                break;
        }

        LogValidationOutcome(execution, intent, issues);

        // ShouldRetry is true only while Attempt is below 2. From Attempt 2 onward, an invalid
        // report asks for no retry.
        if (issues.Count > 0)
        {
            return new Models.ValidationReport
            {
                IsValid = false,
                Issues = issues,
                IssueKinds = issueKinds,
                ShouldRetry = execution.Attempt < 2
            };
        }

        // IssueKinds stays at its default here because every flag is raised together with an
        // issue.
        return new Models.ValidationReport
        {
            IsValid = true,
            Issues = issues,
            ShouldRetry = false
        };
    }

    /// <summary>
    /// Returns true for a fenced actions block, or for a JSON object whose "actions" array holds at
    /// least one object whose string "type" is in ActionPayloadTypes. For example,
    /// {"actions":[{"type":"read_file"}]} is true and {"actions":[{"type":"note"}]} is false. Other
    /// JSON, non-object roots and unparsable text all return false.
    /// </summary>
    private static bool LooksLikeActionPayload(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        var trimmed = content.Trim();
        if (ActionFencePattern.IsMatch(trimmed))
        {
            return true;
        }

        // A cheap shape test before parsing: only text that starts with { and ends with } is
        // parsed as JSON, so prose and arrays never reach the parser.
        if (!trimmed.StartsWith('{') || !trimmed.EndsWith('}'))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(trimmed);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("actions", out var actionsElement)
                || actionsElement.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            foreach (var actionElement in actionsElement.EnumerateArray())
            {
                if (actionElement.ValueKind != JsonValueKind.Object
                    || !actionElement.TryGetProperty("type", out var typeElement)
                    || typeElement.ValueKind != JsonValueKind.String)
                {
                    // Entries that are not objects, or that lack a string type, are skipped rather
                    // than treated as failures, so a later valid entry can still match.
                    continue;
                }

                var actionType = typeElement.GetString();
                if (!string.IsNullOrWhiteSpace(actionType) && ActionPayloadTypes.Contains(actionType))
                {
                    return true;
                }
            }
        }
        catch (JsonException)
        {
            // Text that looks like an object but is not valid JSON is treated as ordinary content.
            return false;
        }

        return false;
    }

    /// <summary>
    /// Runs the diff-level checks for a modify result. The returned list always starts with the
    /// contract issues, either those passed in or freshly computed. Each early return stops at a
    /// step whose failure makes later steps meaningless: scaffold intents, text that is not a diff,
    /// resolved removals across files, unparsable diffs, missing source context, new files and no
    /// candidate sections.
    /// </summary>
    private static IEnumerable<string> ValidateModifyPayload(
        JsonElement payload,
        Models.ModifyResult modify,
        Models.AgentIntent intent,
        IReadOnlyCollection<string>? payloadIssues = null,
        string? expectedTargetPath = null,
        string? expectedSearchSnippet = null)
    {
        var issues = payloadIssues is null
            ? ValidateModifyPayloadContract(payload, modify, intent, expectedTargetPath, expectedSearchSnippet).ToList()
            : payloadIssues.ToList();
        // Scaffold intents skip every diff check and are judged on the payload contract only.
        var isScaffoldIntent = CanonicalIntentClassifier.IsScaffoldIntentKind(intent.CanonicalEnvelope?.Intent.Kind);
        if (isScaffoldIntent)
        {
            return issues;
        }

        // This is only a substring test for ---, +++ and @@; the full parse below does the
        // structural checks.
        if (!LooksLikeUnifiedDiff(modify.Diff))
        {
            issues.Add("Modify result diff is not a valid unified diff.");
            return issues;
        }

        var changedFiles = ExtractChangedFiles(modify.Diff);
        if (changedFiles.Count == 0)
        {
            issues.Add("Modify result diff does not target a file.");
        }
        else if (changedFiles.Count > 1)
        {
            // Several changed files are accepted only when the anchor strategy marks a resolved
            // removal.
            if (!isScaffoldIntent && !IsResolvedRemoval(modify))
            {
                issues.Add("Modify result contains multiple file changes.");
            }
        }

        // A resolved removal spanning several files stops here, before the single-file parse and
        // section matching below.
        if (IsResolvedRemoval(modify) && changedFiles.Count > 1)
        {
            return issues;
        }

        if (!TryParseUnifiedDiff(modify.Diff, out var parsedDiff, out var parseError))
        {
            issues.Add(parseError ?? "Modify result diff could not be parsed.");
            return issues;
        }

        // With neither a target path nor any relevant section there is nothing to compare hunks
        // with, so validation stops with an issue.
        if (string.IsNullOrWhiteSpace(intent.TargetPath) && intent.RelevantSections.Count == 0)
        {
            if (!isScaffoldIntent)
            {
                issues.Add("Modify result cannot be validated against original content.");
                return issues;
            }
        }

        // The expected path falls back to the intent's TargetPath. The diff path prefers the +++
        // side, so a created or renamed file is judged by its new name.
        var expectedPath = expectedTargetPath ?? NormalizePath(intent.TargetPath);
        var diffPath = NormalizePath(parsedDiff.UpdatedPath ?? parsedDiff.OriginalPath);
        // A diff aimed at any relevant section's file is accepted even when that file differs from
        // the expected path.
        var diffMatchesCurrentSection = !string.IsNullOrWhiteSpace(diffPath)
            && intent.RelevantSections.Any(section =>
                !string.IsNullOrWhiteSpace(section.Path)
                && ArePathsEquivalent(section.Path, diffPath));
        if (!string.IsNullOrWhiteSpace(expectedPath)
            && !string.IsNullOrWhiteSpace(diffPath)
            && !ArePathsEquivalent(expectedPath, diffPath)
            && !diffMatchesCurrentSection)
        {
            issues.Add("Modify result diff does not target the requested file.");
        }

        // A new file has no original content to match hunks against, so checking ends after the
        // path comparison.
        var isNewFile = IsNewFileTarget(intent, modify, expectedPath);
        if (isNewFile)
        {
            return issues;
        }

        var candidateSections = GetCandidateSections(intent, diffPath, modify);
        if (candidateSections.Count == 0)
        {
            issues.Add("Modify result cannot be matched to the original content.");
            return issues;
        }

        // Rewriting a whole section passes only when the objective's wording asks for a rewrite;
        // see AllowsWholeSectionRewrite.
        if (modify.UsedFullSectionFallback && !AllowsWholeSectionRewrite(intent))
        {
            issues.Add("Modify result rewrites the entire provided section instead of making targeted edits.");
        }

        // Each hunk must map to one source section. An unmatched hunk adds an issue listing up to
        // eight candidates and the loop continues, so every bad hunk is reported.
        foreach (var hunk in parsedDiff.Hunks)
        {
            var matchedSection = FindMatchingSection(candidateSections, hunk);
            if (matchedSection is null)
            {
                issues.Add($"Modify result diff hunk -{hunk.OldStart},{hunk.OldCount} does not match a unique source section. " +
                    $"Candidate sections: {BuildCandidateSectionSummary(candidateSections)}");
                continue;
            }

            // The overbroad-rewrite check comes first; formatting is checked only for hunks not
            // already flagged as overbroad.
            if (IsOverbroadSectionRewrite(hunk, matchedSection.Value.Section, intent))
            {
                issues.Add("Modify result rewrites the entire provided section instead of making targeted edits.");
            }
            else if (HasBrokenFormatting(hunk, matchedSection.Value.Section))
            {
                issues.Add("Modify result formatting is broken.");
            }
        }

        return issues;
    }

    private static string BuildCandidateSectionSummary(IReadOnlyList<CodeContextSection> sections)
    {
        if (sections.Count == 0)
        {
            return "<none>";
        }

        return string.Join(
            "; ",
            sections.Take(8).Select(section =>
            {
                var path = NormalizePath(section.Path) ?? "<unknown>";
                var purpose = string.IsNullOrWhiteSpace(section.Purpose) ? "<none>" : section.Purpose;
                var startLine = section.StartLine?.ToString() ?? "?";
                var endLine = section.EndLine?.ToString() ?? "?";
                var lines = CountLines(section.Content);
                return $"{path}:{startLine}-{endLine}:{purpose}:lines={lines}";
            }));
    }

    /// <summary>
    /// Logs size and SHA-256 data at debug level for each edit whose search fails the
    /// locked-snippet check, so the logged values include no code text. It runs only when the
    /// payload issues contain a locked-snippet message and both a path and a snippet resolve. It
    /// re-derives them with the same helpers that Validate uses, so the values agree.
    /// </summary>
    private void LogLockedSnippetMismatchDiagnostics(
        Models.ExecutionEnvelope execution,
        Models.ModifyResult modify,
        Models.AgentIntent intent,
        IReadOnlyCollection<string> payloadIssues)
    {
        // This matches on message text. The wording returned by ValidateLockedSearchSnippet must
        // keep containing one of these phrases, or this logging stops firing.
        var hasLockedSnippetMismatch = payloadIssues.Any(issue =>
            issue.Contains("search must stay within the locked target snippet", StringComparison.OrdinalIgnoreCase) ||
            issue.Contains("search must exactly match the locked target snippet", StringComparison.OrdinalIgnoreCase));
        if (!hasLockedSnippetMismatch)
        {
            return;
        }

        var expectedTargetPath = ResolveExpectedTargetPath(execution, intent);
        if (string.IsNullOrWhiteSpace(expectedTargetPath))
        {
            return;
        }

        var expectedSearchSnippet = ResolveExpectedSearchSnippet(execution, intent, expectedTargetPath);
        if (string.IsNullOrWhiteSpace(expectedSearchSnippet))
        {
            return;
        }

        var normalizedExpected = NormalizeLineEndings(expectedSearchSnippet);
        var trimmedExpected = TrimBoundaryEmptyLines(normalizedExpected);
        // Line endings are normalized before hashing, so a CRLF versus LF difference alone never
        // changes these hashes. The trimmed hashes ignore blank boundary lines.
        var expectedHash = ComputeSha256(normalizedExpected);
        var expectedTrimmedHash = ComputeSha256(trimmedExpected);
        var expectedLength = GetSectionLength(normalizedExpected);

        for (var editIndex = 0; editIndex < (modify.Edits?.Count ?? 0); editIndex++)
        {
            var edit = modify.Edits![editIndex];
            var rawSearch = NormalizeLineEndings(edit.Search ?? string.Empty);
            // Edits that pass the locked check are skipped, so only failing edits are logged, each
            // with its zero-based index in Edits.
            if (ValidateLockedSearchSnippet(edit, expectedSearchSnippet, out _))
            {
                continue;
            }

            var trimmedSearch = TrimBoundaryEmptyLines(rawSearch);
            _logger.LogDebug("Locked snippet mismatch diagnostics. targetPath={TargetPath} editIndex={EditIndex} expectedChars={ExpectedChars} expectedLines={ExpectedLines} expectedHash={ExpectedHash} expectedTrimmedHash={ExpectedTrimmedHash} searchChars={SearchChars} searchLines={SearchLines} searchHash={SearchHash} searchTrimmedHash={SearchTrimmedHash}",
                expectedTargetPath,
                editIndex,
                normalizedExpected.Length,
                expectedLength,
                expectedHash,
                expectedTrimmedHash,
                rawSearch.Length,
                GetSectionLength(rawSearch),
                ComputeSha256(rawSearch),
                ComputeSha256(trimmedSearch));
        }
    }

    private enum ValidationModifyContractMode
    {
        LockedSnippetScopedEdit,
        LocalizedMultiEdit,
        FileScopedRefactor
    }

    private static ValidationModifyContractMode ResolveModifyContractModeForValidation(
        Models.AgentIntent intent,
        string? lockedSearchSnippet,
        string? intentTargetPath)
    {
        if (!string.IsNullOrWhiteSpace(lockedSearchSnippet))
        {
            return ValidationModifyContractMode.LockedSnippetScopedEdit;
        }

        if (!string.IsNullOrWhiteSpace(intentTargetPath))
        {
            return ValidationModifyContractMode.LocalizedMultiEdit;
        }

        return ValidationModifyContractMode.FileScopedRefactor;
    }

    /// <summary>
    /// Accepts an inexact anchor only when the result has a diff, real changes, no structure
    /// mismatch and no duplicated blocks. The strategy must also be search-replace at confidence
    /// 1.0 or above, or search-replace-normalized at 0.9 or above. For example,
    /// search-replace-normalized at 0.95 passes while search-replace at 0.95 fails. Strategy names
    /// compare case-sensitively.
    /// </summary>
    private static bool IsTrustworthyAnchor(Models.ModifyResult modify)
    {
        if (modify.HasStructureMismatch
            || modify.HasDuplicatedBlocks
            || modify.NoChangesDetected
            || string.IsNullOrWhiteSpace(modify.Diff))
        {
            return false;
        }

        return (string.Equals(modify.AnchorStrategy, "search-replace", StringComparison.Ordinal)
            && modify.AnchorConfidence >= 1.0)
            || (string.Equals(modify.AnchorStrategy, "search-replace-normalized", StringComparison.Ordinal)
            && modify.AnchorConfidence >= 0.9);
    }

    /// <summary>
    /// Checks the raw JSON payload and the parsed edits against the modify contract. It covers the
    /// allowed top-level properties and forbidden content in string properties. It then checks
    /// either the partial-update content, or the edits' paths, search and replace text, and source
    /// ranges. No diff is needed, so this runs even when diff generation failed.
    /// </summary>
    private static IEnumerable<string> ValidateModifyPayloadContract(
        JsonElement payload,
        Models.ModifyResult modify,
        Models.AgentIntent intent,
        string? expectedTargetPath = null,
        string? expectedSearchSnippet = null)
    {
        var issues = new List<string>();
        // Only "edits" and "no_change_reason" may appear at the top level, compared ignoring case;
        // each other property adds its own issue.
        var allowedProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "edits",
            "no_change_reason"
        };

        // A payload that is not a JSON object, such as a default JsonElement, skips the property
        // checks instead of failing.
        if (payload.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in payload.EnumerateObject())
            {
                if (!allowedProperties.Contains(property.Name))
                {
                    issues.Add($"Modify result contains unsupported property '{property.Name}'.");
                }
            }
        }

        issues.AddRange(ValidateForbiddenModifyPayloadContent(payload));

        // A partial update only needs non-blank PartialUpdateContent; no edit-level check applies
        // to it.
        if (modify.IsPartialUpdate)
        {
            if (string.IsNullOrWhiteSpace(modify.PartialUpdateContent))
            {
                issues.Add("Modify result partial_update is missing content.");
            }

            return issues;
        }

        if (modify.Edits == null || modify.Edits.Count == 0)
        {
            issues.Add("Modify result must include edits.");
            return issues;
        }

        // Target path order: the caller's expected path, then the intent's TargetPath, then the
        // first relevant section that has a path.
        var intentTargetPath = expectedTargetPath
            ?? NormalizePath(intent.TargetPath)
            ?? NormalizePath(intent.RelevantSections.FirstOrDefault(section => !string.IsNullOrWhiteSpace(section.Path))?.Path);
        var lockedSearchSnippet = expectedSearchSnippet;
        // Edit paths are normalized and compared ignoring case, so src\x.cs and SRC/x.cs count as
        // a single file.
        var editPaths = modify.Edits
            .Select(edit => NormalizePath(edit.TargetPath))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var isScaffoldIntent = CanonicalIntentClassifier.IsScaffoldIntentKind(intent.CanonicalEnvelope?.Intent.Kind);
        if (editPaths.Length > 1 && !isScaffoldIntent && !IsResolvedRemoval(modify))
        {
            issues.Add("Modify result contains multiple file changes.");
        }

        var isNewFile = IsNewFileTarget(intent, modify, intentTargetPath);
        // Scaffold intents get an empty allow-list, which ValidateEditContract treats as allowing
        // any path.
        var allowedTargetPaths = isScaffoldIntent
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : BuildAllowedTargetPaths(intent, intentTargetPath);

        foreach (var edit in modify.Edits)
        {
            issues.AddRange(ValidateEditContract(edit, allowedTargetPaths, lockedSearchSnippet, isNewFile));
        }

        // A new file has no source text, so the range check is skipped; resolved removals skip it
        // as well.
        var validationSourceContent = isNewFile
            ? null
            : ResolveValidationSourceContent(modify, intent, intentTargetPath);
        if (!string.IsNullOrWhiteSpace(validationSourceContent) && !IsResolvedRemoval(modify)) {
            issues.AddRange(ValidateEditRangeContract(modify.Edits, validationSourceContent));
        }

        return issues;
    }

    /// <summary>
    /// Collects every path an edit may target: the resolved target, the intent's target and output
    /// paths, every relevant section, and, when a canonical scope exists, its writable, resolved
    /// and readable files. Entries are normalized and blank ones dropped. Later checks compare
    /// against this set with ArePathsEquivalent, so suffix matches also pass.
    /// </summary>
    private static HashSet<string> BuildAllowedTargetPaths(Models.AgentIntent intent, string? intentTargetPath)
    {
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddAllowedTargetPath(intentTargetPath);
        AddAllowedTargetPath(intent.TargetPath);
        AddAllowedTargetPath(intent.OutputPath);

        foreach (var section in intent.RelevantSections)
        {
            AddAllowedTargetPath(section.Path);
        }

        var scope = intent.CanonicalEnvelope?.Scope;
        if (scope is not null)
        {
            foreach (var path in scope.WritableFiles)
            {
                AddAllowedTargetPath(path);
            }

            foreach (var path in scope.ResolvedFiles)
            {
                AddAllowedTargetPath(path);
            }

            foreach (var path in scope.ReadableFiles)
            {
                AddAllowedTargetPath(path);
            }
        }

        return allowed;

        void AddAllowedTargetPath(string? path)
        {
            var normalized = NormalizePath(path);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                allowed.Add(normalized);
            }
        }
    }

    /// <summary>
    /// Checks one edit on its own, without the source text. The target path must fall inside the
    /// allow-list when the list is non-empty. Search must be non-blank unless the target is a new
    /// file, and replace must be non-null. ModifyEditContentPolicy then judges both texts for
    /// markdown fences, placeholder abbreviations and oversized content. When a locked snippet is
    /// given, the search must stay within it.
    /// </summary>
    private static IEnumerable<string> ValidateEditContract(
        Models.ModifyEdit edit,
        IReadOnlyCollection<string> allowedTargetPaths,
        string? expectedSearchSnippet,
        bool isNewFile = false)
    {
        var issues = new List<string>();
        if (string.IsNullOrWhiteSpace(edit.TargetPath))
        {
            issues.Add("Modify result contains an edit without targetPath.");
        }

        var normalizedEditPath = NormalizePath(edit.TargetPath);
        if (allowedTargetPaths.Count > 0
            && !string.IsNullOrWhiteSpace(normalizedEditPath)
            && !allowedTargetPaths.Any(allowed => ArePathsEquivalent(normalizedEditPath, allowed)))
        {
            issues.Add("Modify result contains an edit targeting a different file than the current execution scope.");
        }

        if (string.IsNullOrWhiteSpace(edit.Search) && !isNewFile)
        {
            issues.Add("Modify result contains an edit without search.");
        }

        // Size limits are waived for new files, for targets that Executor.IsNonCodeFile accepts,
        // and when search is non-blank while replace is null or empty. Targets accepted by
        // IsNonCodeFile also skip both fence checks.
        var targetAllowsEmptySearch = !string.IsNullOrWhiteSpace(edit.TargetPath) && Executor.IsNonCodeFile(edit.TargetPath);
        var isInsertWithoutSearch = !string.IsNullOrWhiteSpace(edit.Search) && string.IsNullOrEmpty(edit.Replace);
        var skipSizeLimits = isNewFile || targetAllowsEmptySearch || isInsertWithoutSearch;

        // An empty replace, which removes the searched text, is allowed; only a null replace is
        // rejected.
        if (edit.Replace == null)
        {
            issues.Add("Modify result contains an edit without replace.");
        }

        if (!string.IsNullOrWhiteSpace(edit.Search))
        {
            if (!targetAllowsEmptySearch && ModifyEditContentPolicy.ContainsMarkdownFence(edit.Search))
            {
                issues.Add("Modify result edit search must not contain markdown code fences.");
            }

            if (ModifyEditContentPolicy.ContainsPlaceholderAbbreviation(edit.Search))
            {
                issues.Add("Modify result edit search must not contain placeholder abbreviations such as // ... or ... .");
            }

            if (!skipSizeLimits && ModifyEditContentPolicy.LooksLikeOversizedPatchContent(edit.Search))
            {
                issues.Add("Modify result edit search is too large and appears to contain full-file or large-block content instead of a localized patch.");
            }

            // The locked-snippet check applies only to a non-blank search;
            // ValidateLockedSearchSnippet defines what counts as staying within the snippet.
            if (!string.IsNullOrWhiteSpace(expectedSearchSnippet)
                && !ValidateLockedSearchSnippet(edit, expectedSearchSnippet, out var lockedSearchIssue))
            {
                issues.Add(lockedSearchIssue);
            }
        }

        if (edit.Replace != null)
        {
            if (!targetAllowsEmptySearch && ModifyEditContentPolicy.ContainsMarkdownFence(edit.Replace))
            {
                issues.Add("Modify result edit replace must not contain markdown code fences.");
            }

            if (ModifyEditContentPolicy.ContainsPlaceholderAbbreviation(edit.Replace))
            {
                issues.Add("Modify result edit replace must not contain placeholder abbreviations such as // ... or ... .");
            }

            if (!skipSizeLimits
                && ModifyEditContentPolicy.LooksLikeOversizedPatchContent(NormalizeLineEndings(edit.Replace)))
            {
                issues.Add("Modify result edit replace exceeds the allowed size threshold and must be limited to a minimal replacement block of at most 100 lines.");
            }
        }

        return issues;
    }

    /// <summary>
    /// Scans only the payload's top-level string properties; nested values such as the edits array
    /// are not inspected here. One property can add both a fence issue and a full-file issue.
    /// </summary>
    private static IEnumerable<string> ValidateForbiddenModifyPayloadContent(JsonElement payload)
    {
        var issues = new List<string>();
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return issues;
        }

        foreach (var property in payload.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var propertyValue = property.Value.GetString();
            if (string.IsNullOrWhiteSpace(propertyValue))
            {
                continue;
            }

            if (ModifyEditContentPolicy.ContainsMarkdownFence(propertyValue))
            {
                issues.Add($"Modify result property '{property.Name}' contains a markdown code block.");
            }

            if (ModifyEditContentPolicy.LooksLikeFullFilePayloadProperty(property.Name, propertyValue))
            {
                issues.Add($"Modify result property '{property.Name}' appears to contain regenerated full-file content.");
            }
        }

        return issues;
    }

    /// <summary>
    /// Compares after line-ending normalization. The search is accepted when it equals the snippet,
    /// equals it after blank boundary lines are trimmed, or is a non-blank substring of it. With
    /// snippet "a\nb\nc", both "b\nc" and "\nb\n" pass, while "c\nd" fails. On success the out
    /// issue is an empty string.
    /// </summary>
    private static bool ValidateLockedSearchSnippet(
        Models.ModifyEdit edit,
        string expectedSearchSnippet,
        out string issue)
    {
        var actualSearch = NormalizeLineEndings(edit.Search ?? string.Empty);
        var expectedSnippet = NormalizeLineEndings(expectedSearchSnippet);
        var trimmedActualSearch = TrimBoundaryEmptyLines(actualSearch);
        var trimmedExpectedSnippet = TrimBoundaryEmptyLines(expectedSnippet);

        if (string.Equals(actualSearch, expectedSnippet, StringComparison.Ordinal))
        {
            issue = string.Empty;
            return true;
        }

        if (string.Equals(trimmedActualSearch, trimmedExpectedSnippet, StringComparison.Ordinal))
        {
            issue = string.Empty;
            return true;
        }

        // A blank search never reaches the substring test, because an empty string would be
        // contained in every snippet.
        if (!string.IsNullOrWhiteSpace(trimmedActualSearch)
            && (trimmedExpectedSnippet.Contains(trimmedActualSearch, StringComparison.Ordinal)
                || expectedSnippet.Contains(actualSearch, StringComparison.Ordinal)))
        {
            issue = string.Empty;
            return true;
        }

        issue = "Modify result edit search must stay within the locked target snippet.";
        return false;
    }

    /// <summary>
    /// True when some relevant section has a path equivalent to the given one; a blank path is
    /// never counted as investigated.
    /// </summary>
    private static bool WasInvestigated(Models.AgentIntent intent, string? path)
    {
        var normalized = NormalizePath(path);
        return !string.IsNullOrWhiteSpace(normalized)
            && intent.RelevantSections.Any(section =>
                !string.IsNullOrWhiteSpace(section.Path)
                && ArePathsEquivalent(NormalizePath(section.Path)!, normalized));
    }

    /// <summary>
    /// A conflict result needs status "conflict" (any case), plus a non-blank file, reason and
    /// expectedHash, and a non-null actualHash, which may be empty. The file must match the
    /// expected target unless the intent supplied a section for that file. With no expected path,
    /// any file is accepted.
    /// </summary>
    private static IEnumerable<string> ValidateConflictResult(
        AgentConflictResult conflict,
        string? expectedTargetPath,
        Models.AgentIntent intent)
    {
        var issues = new List<string>();
        if (!string.Equals(conflict.Status, "conflict", StringComparison.OrdinalIgnoreCase))
        {
            issues.Add("Modify conflict result status must be 'conflict'.");
        }

        if (string.IsNullOrWhiteSpace(conflict.File))
        {
            issues.Add("Modify conflict result must include file.");
        }
        else if (!string.IsNullOrWhiteSpace(expectedTargetPath)
            && !ArePathsEquivalent(NormalizePath(conflict.File)!, expectedTargetPath)
            && !WasInvestigated(intent, conflict.File))
        {
            issues.Add("Modify conflict result file does not match the current execution scope.");
        }

        if (string.IsNullOrWhiteSpace(conflict.Reason))
        {
            issues.Add("Modify conflict result must include reason.");
        }

        if (string.IsNullOrWhiteSpace(conflict.ExpectedHash))
        {
            issues.Add("Modify conflict result must include expectedHash.");
        }

        if (conflict.ActualHash is null)
        {
            issues.Add("Modify conflict result must include actualHash.");
        }

        return issues;
    }

    /// <summary>
    /// Chooses the snippet that each edit's search must stay within. The envelope's locked snippet
    /// wins when its locked path equals the expected path (ignoring case) or either path is
    /// missing. Otherwise a snippet exists only when the IDE action has a selection (non-blank
    /// content, or EndLine after StartLine). The intent must also hold a non-empty selected_code
    /// section for the target; the shortest such section by line count is used.
    /// </summary>
    private static string? ResolveExpectedSearchSnippet(
        Models.ExecutionEnvelope execution,
        Models.AgentIntent intent,
        string? expectedTargetPath)
    {
        if (!string.IsNullOrWhiteSpace(execution.LockedTargetSnippet))
        {
            var lockedPath = NormalizePath(execution.LockedTargetPath);
            if (string.IsNullOrWhiteSpace(expectedTargetPath)
                || string.IsNullOrWhiteSpace(lockedPath)
                || string.Equals(expectedTargetPath, lockedPath, StringComparison.OrdinalIgnoreCase))
            {
                return execution.LockedTargetSnippet;
            }
        }

        if (string.IsNullOrWhiteSpace(expectedTargetPath))
        {
            return null;
        }

        var hasSelection = !string.IsNullOrWhiteSpace(intent.IdeAction?.Selection?.Content)
            || (intent.IdeAction?.Selection is not null && intent.IdeAction.Selection.EndLine > intent.IdeAction.Selection.StartLine);
        if (!hasSelection)
        {
            return null;
        }

        return intent.RelevantSections
            .Where(section =>
                ArePathsEquivalent(NormalizePath(section.Path)!, expectedTargetPath)
                && !string.IsNullOrWhiteSpace(section.Content)
                && string.Equals(section.Purpose, "selected_code", StringComparison.OrdinalIgnoreCase))
            .OrderBy(section => GetSectionLength(section.Content))
            .Select(section => section.Content)
            .FirstOrDefault();
    }

    /// <summary>
    /// Picks the text that edit ranges are checked against. The result's own
    /// ValidationSourceContent comes first when present. Otherwise it takes the longest non-empty
    /// relevant section for the expected path, or for any path when none is expected. Length is
    /// measured in lines, so a whole-file section beats a selected snippet of the same file.
    /// </summary>
    private static string? ResolveValidationSourceContent(
        Models.ModifyResult modify,
        Models.AgentIntent intent,
        string? expectedTargetPath)
    {
        if (!string.IsNullOrWhiteSpace(modify.ValidationSourceContent))
        {
            return modify.ValidationSourceContent;
        }

        var normalizedExpectedPath = NormalizePath(expectedTargetPath);
        return intent.RelevantSections
            .Where(section => !string.IsNullOrWhiteSpace(section.Content))
            .Where(section =>
            {
                var sectionPath = NormalizePath(section.Path);
                return string.IsNullOrWhiteSpace(normalizedExpectedPath)
                    || ArePathsEquivalent(sectionPath, normalizedExpectedPath);
            })
            .OrderByDescending(section => GetSectionLength(section.Content))
            .Select(section => section.Content)
            .FirstOrDefault();
    }

    /// <summary>
    /// The resolved-declaration strategy (exact, case-sensitive) relaxes the multi-file rules and
    /// skips the range check elsewhere in this class.
    /// </summary>
    private static bool IsResolvedRemoval(Models.ModifyResult modify)
    {
        return string.Equals(modify.AnchorStrategy, "resolved-declaration", StringComparison.Ordinal);
    }

    /// <summary>
    /// Validate that each edit's search block:
    /// 1. Exists in the validation source
    /// 2. Doesn't overlap with another edit's search block
    /// </summary>
    private static IEnumerable<string> ValidateEditRangeContract(
        IReadOnlyList<Models.ModifyEdit> edits,
        string sourceContent)
    {
        var issues = new List<string>();
        var normalizedSource = NormalizeLineEndings(sourceContent);

        // Map each edit's search to a character range in the source
        var editRanges = new List<EditValidationRange>();

        for (var i = 0; i < edits.Count; i++)
        {
            var edit = edits[i];
            var search = NormalizeLineEndings(edit.Search ?? string.Empty);
            var replace = NormalizeLineEndings(edit.Replace ?? string.Empty);

            // A blank search has no location in the source and is skipped here.
            if (string.IsNullOrWhiteSpace(search))
            {
                continue;
            }

            // The comparison happens after line-ending normalization, so an edit that differs only
            // in CRLF versus LF still counts as a no-op.
            if (string.Equals(search, replace, StringComparison.Ordinal))
            {
                issues.Add($"Modify result edit {i + 1} is a no-op; search and replace are identical.");
                continue;
            }

            // Find all occurrences of the search block
            var occurrences = FindAllIndices(normalizedSource, search);
            if (occurrences.Count == 0)
            {
                issues.Add($"Modify result edit {i + 1} search block was not found in the validation source.");
                continue;
            }

            // The search must occur exactly once, and overlapping occurrences count: "ab\nab" in
            // "ab\nab\nab" starts at 0 and 3, so it is ambiguous.
            if (occurrences.Count > 1)
            {
                issues.Add($"Modify result edit {i + 1} search block matched multiple locations.");
                continue;
            }

            var startIndex = occurrences[0];
            // Ranges are half-open character offsets in the normalized source: a 10-character
            // search at offset 40 covers 40 up to, but not including, 50.
            var endIndex = startIndex + search.Length;

            editRanges.Add(new EditValidationRange(i, startIndex, endIndex));
        }

        // Check for overlapping edits
        for (var i = 0; i < editRanges.Count; i++)
        {
            for (var j = i + 1; j < editRanges.Count; j++)
            {
                var rangeA = editRanges[i];
                var rangeB = editRanges[j];

                // Two half-open ranges overlap when each starts before the other ends, so [0,10)
                // and [10,20) touch without overlapping. Every overlapping pair is reported, so
                // three mutually overlapping edits give three issues.
                if (rangeA.Start < rangeB.End && rangeB.Start < rangeA.End)
                {
                    issues.Add($"Modify result edit {rangeA.EditIndex + 1} overlaps edit {rangeB.EditIndex + 1}. Return independent non-overlapping edits.");
                }
            }
        }

        return issues;
    }

    /// <summary>
    /// Returns every ordinal start index of search in source. It advances one character past each
    /// hit so that overlapping matches are found: "aa" in "aaa" gives 0 and 1. An empty source or
    /// search gives an empty list.
    /// </summary>
    private static List<int> FindAllIndices(string source, string search)
    {
        var indices = new List<int>();
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(search))
        {
            return indices;
        }

        var searchStart = 0;
        while (searchStart <= source.Length - search.Length)
        {
            var index = source.IndexOf(search, searchStart, StringComparison.Ordinal);
            if (index < 0)
            {
                break;
            }

            indices.Add(index);
            searchStart = index + 1;
        }

        return indices;
    }

    /// <summary>
    /// Determine if this is a new file creation (all edits have empty search).
    /// </summary>
    private static bool IsNewFileTarget(Models.AgentIntent intent, Models.ModifyResult modify, string? expectedTargetPath)
    {
        if (modify.Edits is null || modify.Edits.Count == 0)
        {
            return false;
        }

        // Every edit has search == null or empty
        if (modify.Edits.Any(edit => !string.IsNullOrWhiteSpace(edit.Search)))
        {
            return false;
        }

        // There are no relevant sections for the target path, or all sections are empty/null.
        var normalizedTargetPath = NormalizePath(expectedTargetPath)
            ?? NormalizePath(intent.TargetPath)
            ?? NormalizePath(modify.Edits[0].TargetPath);

        // When no path resolves from the expected path, the intent or the first edit, the result
        // is not treated as a new file.
        if (string.IsNullOrWhiteSpace(normalizedTargetPath))
        {
            return false;
        }

        // A section whose content is only whitespace does not count, so a target whose sections
        // are all blank is still a new file.
        var hasContentForTarget = intent.RelevantSections.Any(section =>
            !string.IsNullOrWhiteSpace(section.Content)
            && ArePathsEquivalent(NormalizePath(section.Path), normalizedTargetPath));

        if (hasContentForTarget)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Path order: the envelope's locked target, then the intent's TargetPath, then the first
    /// relevant section with a path. The result is normalized to forward slashes, or null when none
    /// is set.
    /// </summary>
    private static string? ResolveExpectedTargetPath(Models.ExecutionEnvelope execution, Models.AgentIntent intent)
    {
        return NormalizePath(execution.LockedTargetPath)
            ?? NormalizePath(intent.TargetPath)
            ?? NormalizePath(intent.RelevantSections.FirstOrDefault(section => !string.IsNullOrWhiteSpace(section.Path))?.Path);
    }

    private static int GetSectionPriority(CodeContextSection section)
    {
        return (section.Purpose ?? string.Empty).ToLowerInvariant() switch
        {
            "selected_code" => 0,
            "nearest_function" => 1,
            _ => 10
        };
    }

    /// <summary>
    /// Counts lines as pieces split after line-ending normalization, so "a\nb\n" counts 3. Blank
    /// content returns int.MaxValue, which sorts last when callers order by ascending length.
    /// </summary>
    private static int GetSectionLength(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return int.MaxValue;
        }

        return NormalizeLineEndings(content).Split('\n').Length;
    }

    private static string NormalizeLineEndings(string value)
    {
        return ModifyEditContentPolicy.NormalizeLineEndings(value);
    }

    /// <summary>
    /// Drops leading and trailing lines that are empty or whitespace-only and keeps inner blank
    /// lines; "\n  \nfoo\n\nbar\n\n" becomes "foo\n\nbar". All-blank input gives an empty string.
    /// It splits on \n only, and both callers normalize line endings first.
    /// </summary>
    private static string TrimBoundaryEmptyLines(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var lines = value.Split('\n');
        var start = 0;
        var end = lines.Length - 1;

        while (start <= end && string.IsNullOrWhiteSpace(lines[start]))
        {
            start++;
        }

        while (end >= start && string.IsNullOrWhiteSpace(lines[end]))
        {
            end--;
        }

        return start > end
            ? string.Empty
            : string.Join('\n', lines.Skip(start).Take(end - start + 1));
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 uppercase hexadecimal characters; null is hashed as an
    /// empty string.
    /// </summary>
    private static string ComputeSha256(string value)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// EditIndex is the zero-based position in the edits list; Start and End are half-open
    /// character offsets.
    /// </summary>
    private readonly record struct EditValidationRange(int EditIndex, int Start, int End);

    /// <summary>
    /// True when the objective contains any listed phrase as a plain substring, ignoring case.
    /// "Rewrites the parser" and "please regenerate" both qualify; a blank objective never does.
    /// </summary>
    private static bool AllowsWholeSectionRewrite(Models.AgentIntent intent)
    {
        if (string.IsNullOrWhiteSpace(intent.Objective))
        {
            return false;
        }

        var value = intent.Objective!;
        return value.Contains("rewrite", StringComparison.OrdinalIgnoreCase)
            || value.Contains("replace the entire", StringComparison.OrdinalIgnoreCase)
            || value.Contains("replace entire", StringComparison.OrdinalIgnoreCase)
            || value.Contains("regenerate", StringComparison.OrdinalIgnoreCase)
            || value.Contains("recreate", StringComparison.OrdinalIgnoreCase)
            || value.Contains("overwrite", StringComparison.OrdinalIgnoreCase)
            || value.Contains("full file", StringComparison.OrdinalIgnoreCase)
            || value.Contains("whole file", StringComparison.OrdinalIgnoreCase)
            || value.Contains("entire file", StringComparison.OrdinalIgnoreCase)
            || value.Contains("from scratch", StringComparison.OrdinalIgnoreCase);
    }

    private static List<string> GetMissingPlanPaths(Models.PlanResult plan, Models.AgentIntent intent)
    {
        var requiredPaths = ScopedSectionPathRules.GetRequiredPaths(intent.RelevantSections);
        if (requiredPaths.Count <= 1)
        {
            return new List<string>();
        }

        var plannedPaths = plan.Steps
            .Select(step => NormalizePath(step.TargetPath))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return requiredPaths.Where(path => !plannedPaths.Contains(path)).ToList();
    }

    /// <summary>
    /// Modify results are logged on both outcomes, with added and removed line counts. Other task
    /// types are logged only when rejected. The issue list is passed as a structured log value.
    /// </summary>
    private void LogValidationOutcome(
        Models.ExecutionEnvelope execution,
        Models.AgentIntent intent,
        IReadOnlyList<string> issues)
    {
        if (execution.TaskType == Models.TaskType.Modify && execution.Result is Models.ModifyResult modify)
        {
            if (issues.Count > 0)
            {
                _logger.LogWarning("Rejected invalid {TaskType} response for {TargetPath}. added={AddedLines} removed={RemovedLines} reasons={Reasons}", execution.TaskType, intent.TargetPath ?? "<none>", modify.ChangedNewLineCount, modify.ChangedOldLineCount, issues);
            }
            else
            {
                _logger.LogInformation("Accepted {TaskType} response for {TargetPath}. added={AddedLines} removed={RemovedLines} reasons={Reasons}", execution.TaskType, intent.TargetPath ?? "<none>", modify.ChangedNewLineCount, modify.ChangedOldLineCount, "passed");
            }

            return;
        }

        if (issues.Count > 0)
        {
            _logger.LogWarning("Rejected invalid {TaskType} response for {TargetPath}. reasons={Reasons}", execution.TaskType, intent.TargetPath ?? "<none>", issues);
        }
    }

    private void LogMultipleRegionEvidence(
        Models.ModifyResult modify,
        Models.AgentIntent intent)
    {
        if (string.IsNullOrWhiteSpace(modify.Diff))
        {
            _logger.LogWarning("Modify multi-region rejection evidence for {TargetPath}: diff was empty. parsedEdits={ParsedEdits}",
                intent.TargetPath ?? "<none>",
                JsonSerializer.Serialize(modify.Edits ?? Array.Empty<Models.ModifyEdit>()));
            return;
        }

        if (!TryParseUnifiedDiff(modify.Diff, out var parsedDiff, out var parseError))
        {
            _logger.LogWarning("Modify multi-region rejection evidence for {TargetPath}: diff parse failed. parseError={ParseError} diff={Diff} parsedEdits={ParsedEdits}",
                intent.TargetPath ?? "<none>",
                parseError ?? "<unknown>",
                modify.Diff,
                JsonSerializer.Serialize(modify.Edits ?? Array.Empty<Models.ModifyEdit>()));
            return;
        }

        var diffPath = NormalizePath(parsedDiff.UpdatedPath ?? parsedDiff.OriginalPath);
        var candidateSections = GetCandidateSections(intent, diffPath, modify);
        var parsedHunks = parsedDiff.Hunks
            .Select(hunk => new
            {
                hunk.OldStart,
                hunk.OldCount,
                hunk.NewStart,
                hunk.NewCount,
                OriginalLines = hunk.Lines
                    .Where(line => line.Prefix is ' ' or '-')
                    .Select(line => line.Content)
                    .ToArray(),
                UpdatedLines = hunk.Lines
                    .Where(line => line.Prefix is ' ' or '+')
                    .Select(line => line.Content)
                    .ToArray()
            })
            .ToArray();
        var candidateSectionSummary = candidateSections
            .Select(section => new
            {
                path = section.Path,
                purpose = section.Purpose,
                startLine = section.StartLine,
                endLine = section.EndLine,
                lines = CountLines(section.Content),
                matchesKnownScope = !section.StartLine.HasValue && !section.EndLine.HasValue
            })
            .ToArray();

        _logger.LogWarning("Modify multi-region rejection evidence for {TargetPath}. objective={Objective} allowsMultipleRegions={AllowsMultipleRegions} diffPath={DiffPath} hunkCount={HunkCount} hunks={Hunks} candidateSections={CandidateSections} parsedEdits={ParsedEdits} diff={Diff}",
            intent.TargetPath ?? "<none>",
            intent.Objective,
            true,
            diffPath ?? "<none>",
            parsedDiff.Hunks.Count,
            JsonSerializer.Serialize(parsedHunks),
            JsonSerializer.Serialize(candidateSectionSummary),
            JsonSerializer.Serialize(modify.Edits ?? Array.Empty<Models.ModifyEdit>()),
            modify.Diff);
    }

    /// <summary>
    /// Passes any text that merely contains the three markers; real structure is checked later by
    /// TryParseUnifiedDiff.
    /// </summary>
    private static bool LooksLikeUnifiedDiff(string diff)
    {
        return diff.Contains("--- ", StringComparison.Ordinal)
            && diff.Contains("+++ ", StringComparison.Ordinal)
            && diff.Contains("@@", StringComparison.Ordinal);
    }

    /// <summary>
    /// Gathers paths from both --- and +++ lines into a case-insensitive set, stripping a/ or b/
    /// and skipping /dev/null. "--- a/src/x.cs" plus "+++ b/src/x.cs" yields one entry. A rename,
    /// or two file sections, yields two, which the caller reports as multiple file changes.
    /// </summary>
    private static HashSet<string> ExtractChangedFiles(string diff)
    {
        var files = diff
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith("+++ ", StringComparison.Ordinal) || line.StartsWith("--- ", StringComparison.Ordinal))
            .Select(line => line[4..].Trim())
            .Where(path => !string.Equals(path, "/dev/null", StringComparison.Ordinal))
            .Select(path => path.StartsWith("a/") || path.StartsWith("b/") ? path[2..] : path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return files;
    }

    /// <summary>
    /// Either path is null when its header names /dev/null or is blank; hunks are kept in the order
    /// they appear.
    /// </summary>
    private readonly record struct ParsedDiff(
        string? OriginalPath,
        string? UpdatedPath,
        IReadOnlyList<DiffHunk> Hunks);

    /// <summary>
    /// Accumulates the lines of the hunk being read. Build copies them with ToArray, so the
    /// finished DiffHunk holds its own array.
    /// </summary>
    private sealed class DiffHunkBuilder
    {
        public DiffHunkBuilder(int oldStart, int oldCount, int newStart, int newCount)
        {
            OldStart = oldStart;
            OldCount = oldCount;
            NewStart = newStart;
            NewCount = newCount;
        }

        public int OldStart { get; }

        public int OldCount { get; }

        public int NewStart { get; }

        public int NewCount { get; }

        public List<DiffLine> Lines { get; } = new();

        public DiffHunk Build()
        {
            return new DiffHunk(OldStart, OldCount, NewStart, NewCount, Lines.ToArray());
        }
    }

    /// <summary>
    /// The counts come from the header; TryParseUnifiedDiff checks them against the body before any
    /// hunk is returned.
    /// </summary>
    private readonly record struct DiffHunk(
        int OldStart,
        int OldCount,
        int NewStart,
        int NewCount,
        IReadOnlyList<DiffLine> Lines);

    /// <summary>
    /// Prefix is ' ', '+' or '-', and Content is the rest of the line without it.
    /// </summary>
    private readonly record struct DiffLine(
        char Prefix,
        string Content);

    /// <summary>
    /// Parses diff text into header paths and hunks. It fails on a hunk line with an unknown
    /// prefix, on missing --- or +++ headers or no hunks, and on a hunk whose line counts differ
    /// from its header. Before the first hunk, non-header lines are ignored, and \ lines are
    /// skipped everywhere.
    /// </summary>
    private static bool TryParseUnifiedDiff(string diff, out ParsedDiff parsedDiff, out string? error)
    {
        var lines = diff.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        // The empty piece after a final newline terminates the last line and is not a diff line.
        var lineCount = lines.Length > 0 && lines[^1].Length == 0 ? lines.Length - 1 : lines.Length;

        string? originalPath = null;
        string? updatedPath = null;
        var hasOriginalHeader = false;
        var hasUpdatedHeader = false;
        var hunks = new List<DiffHunk>();
        DiffHunkBuilder? currentHunk = null;

        for (var i = 0; i < lineCount; i++)
        {
            var line = lines[i];
            // An empty line is canonicalized only inside a hunk, where it becomes an unchanged
            // line with empty content; this also keeps the [0] index below valid. Before the first
            // hunk, an empty line stays empty and is skipped.
            var canonicalHunkLine = currentHunk is not null ? CanonicalizeHunkLine(line) : line;

            // Header lines are recognized anywhere, even between hunks, and a later header
            // replaces the earlier path.
            if (canonicalHunkLine.StartsWith("--- ", StringComparison.Ordinal))
            {
                hasOriginalHeader = true;
                originalPath = NormalizeDiffPath(canonicalHunkLine[4..]);
                continue;
            }

            if (canonicalHunkLine.StartsWith("+++ ", StringComparison.Ordinal))
            {
                hasUpdatedHeader = true;
                updatedPath = NormalizeDiffPath(canonicalHunkLine[4..]);
                continue;
            }

            var hunkMatch = HunkHeaderPattern.Match(canonicalHunkLine);
            if (hunkMatch.Success)
            {
                // A new header closes the previous hunk; the last hunk is closed after the loop.
                if (currentHunk is not null)
                {
                    hunks.Add(currentHunk.Build());
                }

                currentHunk = new DiffHunkBuilder(
                    int.Parse(hunkMatch.Groups["oldStart"].Value),
                    ParseHunkCount(hunkMatch.Groups["oldCount"].Value),
                    int.Parse(hunkMatch.Groups["newStart"].Value),
                    ParseHunkCount(hunkMatch.Groups["newCount"].Value));
                continue;
            }

            // Lines starting with a backslash, such as the no-newline marker, carry no content and
            // are skipped.
            if (currentHunk is null || canonicalHunkLine.StartsWith("\\", StringComparison.Ordinal))
            {
                continue;
            }

            if (canonicalHunkLine[0] is not (' ' or '+' or '-'))
            {
                // i + 1 is the 1-based position of the line in the diff text.
                error = BuildMalformedHunkLineError(i + 1, line);
                parsedDiff = default;
                return false;
            }

            currentHunk.Lines.Add(new DiffLine(canonicalHunkLine[0], canonicalHunkLine[1..]));
        }

        if (currentHunk is not null)
        {
            hunks.Add(currentHunk.Build());
        }

        if (!hasOriginalHeader || !hasUpdatedHeader || hunks.Count == 0)
        {
            error = "Modify result diff is missing required file or hunk headers.";
            parsedDiff = default;
            return false;
        }

        // The old count covers context and removed lines, and the new count covers context and
        // added lines. A hunk with 2 context, 1 removed and 2 added lines must therefore declare
        // -x,3 +y,4.
        foreach (var hunk in hunks)
        {
            var oldLineCount = hunk.Lines.Count(line => line.Prefix is ' ' or '-');
            var newLineCount = hunk.Lines.Count(line => line.Prefix is ' ' or '+');

            if (oldLineCount != hunk.OldCount || newLineCount != hunk.NewCount)
            {
                error = "Modify result diff hunk counts do not match the hunk body.";
                parsedDiff = default;
                return false;
            }
        }

        parsedDiff = new ParsedDiff(
            originalPath,
            updatedPath,
            hunks);
        error = null;
        return true;
    }

    private static string CanonicalizeHunkLine(string line)
    {
        return line.Length == 0 ? " " : line;
    }

    /// <summary>
    /// Escapes tabs, carriage returns and newlines so the offending line shows on one line, and
    /// cuts the preview to 160 characters followed by "...".
    /// </summary>
    private static string BuildMalformedHunkLineError(int lineNumber, string line)
    {
        var preview = string.IsNullOrEmpty(line)
            ? "<empty>"
            : line
                .Replace("\t", "\\t", StringComparison.Ordinal)
                .Replace("\r", "\\r", StringComparison.Ordinal)
                .Replace("\n", "\\n", StringComparison.Ordinal);

        if (preview.Length > 160)
        {
            preview = preview[..160] + "...";
        }

        return $"Modify result diff contains malformed hunk lines at diff line {lineNumber}: '{preview}'.";
    }

    /// <summary>
    /// An omitted count means one line, as in the unified diff format.
    /// </summary>
    private static int ParseHunkCount(string? rawCount)
    {
        return string.IsNullOrWhiteSpace(rawCount) ? 1 : int.Parse(rawCount);
    }

    /// <summary>
    /// "b/src/x.cs" becomes "src/x.cs", and /dev/null in any case becomes null.
    /// </summary>
    private static string? NormalizeDiffPath(string rawPath)
    {
        var normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized) || string.Equals(normalized, "/dev/null", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return normalized.StartsWith("a/", StringComparison.OrdinalIgnoreCase) || normalized.StartsWith("b/", StringComparison.OrdinalIgnoreCase)
            ? normalized[2..]
            : normalized;
    }

    /// <summary>
    /// Trims and turns backslashes into forward slashes; null or blank input returns null, so
    /// results chain with ??. Case and ./ prefixes are left to ArePathsEquivalent.
    /// </summary>
    private static string? NormalizePath(string? path)
    {
        var trimmed = path?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed.Replace('\\', '/');
    }

    /// <summary>
    /// Ignores one trailing newline: "a\nb\n" and "a\nb" both give 2, while "\n" and empty give 0.
    /// GetSectionLength, by contrast, counts the empty piece after a final newline.
    /// </summary>
    private static int CountLines(string? content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return 0;
        }

        var normalized = content.Replace("\r\n", "\n", StringComparison.Ordinal);
        if (normalized.EndsWith('\n'))
        {
            normalized = normalized[..^1];
        }

        return normalized.Length == 0 ? 0 : normalized.Split('\n').Length;
    }

    /// <summary>
    /// Builds the sections that hunks may match. The result's own validation source comes first
    /// when present, with purpose validation_source unless one is given. Then come the relevant
    /// sections with content for the diff path, or for the requested path when the diff names none.
    /// A section without a path is taken to belong to the requested path. plan_step_instructions
    /// sections are never candidates, and duplicates are collapsed at the end.
    /// </summary>
    private static IReadOnlyList<CodeContextSection> GetCandidateSections(Models.AgentIntent intent, string? diffPath, Models.ModifyResult? modify = null)
    {
        var requestedPath = NormalizePath(intent.TargetPath);
        var expectedPath = diffPath ?? requestedPath;
        var sections = new List<CodeContextSection>();

        if (!string.IsNullOrWhiteSpace(modify?.ValidationSourceContent))
        {
            // The validation source's path falls back to the diff path, then to the requested
            // path.
            var validationPath = NormalizePath(modify.ValidationSourcePath) ?? expectedPath ?? requestedPath;
            sections.Add(new CodeContextSection
            {
                Path = validationPath,
                Purpose = string.IsNullOrWhiteSpace(modify.ValidationSourcePurpose) ? "validation_source" : modify.ValidationSourcePurpose,
                StartLine = modify.ValidationSourceStartLine,
                EndLine = modify.ValidationSourceEndLine,
                Content = modify.ValidationSourceContent
            });
        }

        if (intent.RelevantSections.Count > 0)
        {
            sections.AddRange(intent.RelevantSections.Where(section =>
                !string.IsNullOrWhiteSpace(section.Content)
                && !string.Equals(section.Purpose, "plan_step_instructions", StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(expectedPath) || ArePathsEquivalent(NormalizePath(section.Path) ?? requestedPath!, expectedPath))));
        }

        return DeduplicateCandidateSections(sections);
    }

    /// <summary>
    /// Sections sharing path, start line, end line and content hash (after line-ending
    /// normalization) collapse to one, keeping a preferred purpose when the group has one. Keys
    /// compare ignoring case, which only affects the path part. Sections with blank content are
    /// dropped.
    /// </summary>
    private static IReadOnlyList<CodeContextSection> DeduplicateCandidateSections(
        IReadOnlyList<CodeContextSection> sections)
    {
        return sections
            .Where(section => !string.IsNullOrWhiteSpace(section.Content))
            .GroupBy(
                section =>
                {
                    var normalizedPath = NormalizePath(section.Path) ?? string.Empty;
                    var normalizedContent = ModifyEditContentPolicy.NormalizeLineEndings(section.Content ?? string.Empty);
                    var contentHash = ComputeSha256(normalizedContent);
                    return $"{normalizedPath}|{section.StartLine}|{section.EndLine}|{contentHash}";
                },
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(IsPreferredValidationSection)
                .ThenBy(section => GetSectionLength(section.Content))
                .First())
            .ToArray();
    }

    /// <summary>
    /// Ignoring case and a leading ./, two paths are equivalent when one path's segments form a
    /// trailing part of the other's. "src/x.cs" matches "x.cs" and "./src/x.cs" but not "lib/x.cs",
    /// so a bare file name matches that name in any folder. A null or blank side is never
    /// equivalent.
    /// </summary>
    private static bool ArePathsEquivalent(string? left, string? right)
    {
        string? StripCurrentDirectoryPrefix(string value)
        {
            return value.StartsWith("./", StringComparison.Ordinal)
                ? value[2..]
                : value.StartsWith(".\\", StringComparison.Ordinal)
                    ? value[2..]
                    : value;
        }

        var normalizedLeft = NormalizePath(left);
        var normalizedRight = NormalizePath(right);
        if (string.IsNullOrWhiteSpace(normalizedLeft) || string.IsNullOrWhiteSpace(normalizedRight))
        {
            return false;
        }

        if (string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        normalizedLeft = StripCurrentDirectoryPrefix(normalizedLeft);
        normalizedRight = StripCurrentDirectoryPrefix(normalizedRight);

        if (string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var leftParts = normalizedLeft!.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var rightParts = normalizedRight!.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (leftParts.Length == 0 || rightParts.Length == 0)
        {
            return false;
        }

        var suffixCount = Math.Min(leftParts.Length, rightParts.Length);
        for (var i = 1; i <= suffixCount; i++)
        {
            if (!string.Equals(
                leftParts[^i],
                rightParts[^i],
                StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Finds where a hunk's original lines (context and removed) sit in the candidate sections.
    /// Each section is first tried at the position the hunk header implies, then scanned for every
    /// exact occurrence. Positions are kept only if they agree with the section's StartLine and fit
    /// within its EndLine. SelectBestSectionMatch returns null when nothing matches or the known
    /// positions disagree.
    /// </summary>
    private static SectionMatch? FindMatchingSection(IReadOnlyList<CodeContextSection> sections, DiffHunk hunk)
    {
        var matches = new List<SectionMatch>();

        foreach (var section in sections)
        {
            var sectionLines = SplitLines(section.Content);
            var oldLines = hunk.Lines.Where(line => line.Prefix is ' ' or '-').Select(line => line.Content).ToArray();
            if (oldLines.Length == 0 || oldLines.Length != hunk.OldCount)
            {
                continue;
            }

            var anchoredMatch = TryFindAnchoredSectionMatch(section, sectionLines, oldLines, hunk);
            if (anchoredMatch is not null)
            {
                matches.Add(anchoredMatch.Value);
                continue;
            }

            foreach (var start in FindSequence(sectionLines, oldLines))
            {
                // With a known StartLine only the occurrence at the header's line counts; without
                // one, every occurrence is kept.
                if (section.StartLine.HasValue && section.StartLine.Value + start != hunk.OldStart)
                {
                    continue;
                }

                if (section.EndLine.HasValue && (hunk.OldStart + hunk.OldCount - 1) > section.EndLine.Value)
                {
                    continue;
                }

                matches.Add(new SectionMatch(section, start));
            }
        }

        return SelectBestSectionMatch(matches, hunk);
    }

    /// <summary>
    /// All matches with a known absolute line must agree; two different absolute starts make the
    /// hunk ambiguous and return null. Matches at the header's line, or with no known line, are
    /// then preferred. Among those, preferred purposes come first, then the shortest section.
    /// Several positions in sections without StartLine are not counted as ambiguous.
    /// </summary>
    private static SectionMatch? SelectBestSectionMatch(IReadOnlyList<SectionMatch> matches, DiffHunk hunk)
    {
        if (matches.Count == 0)
        {
            return null;
        }

        var materialized = matches
            .Select(match => new
            {
                Match = match,
                AbsoluteStart = GetAbsoluteMatchStartLine(match)
            })
            .ToArray();

        var distinctAbsoluteStarts = materialized
            .Where(item => item.AbsoluteStart.HasValue)
            .Select(item => item.AbsoluteStart!.Value)
            .Distinct()
            .ToArray();
        if (distinctAbsoluteStarts.Length > 1)
        {
            return null;
        }

        var exactHunkMatches = materialized
            .Where(item => !item.AbsoluteStart.HasValue || item.AbsoluteStart.Value == hunk.OldStart)
            .Select(item => item.Match)
            .ToArray();
        // When no match sits at the header's line, every match stays a candidate instead of none.
        var candidateMatches = exactHunkMatches.Length > 0
            ? exactHunkMatches
            : matches.ToArray();

        return candidateMatches
            .OrderByDescending(match => IsPreferredValidationSection(match.Section))
            .ThenBy(match => GetSectionLength(match.Section.Content))
            .First();
    }

    private static int? GetAbsoluteMatchStartLine(SectionMatch match)
    {
        return match.Section.StartLine.HasValue
            ? match.Section.StartLine.Value + match.StartIndex
            : null;
    }

    /// <summary>
    /// These four purposes, in any case, rank ahead of every other purpose whenever matches or
    /// duplicates are ordered; descending order on this bool puts true first.
    /// </summary>
    private static bool IsPreferredValidationSection(CodeContextSection section)
    {
        return string.Equals(section.Purpose, "validation_source", StringComparison.OrdinalIgnoreCase)
            || string.Equals(section.Purpose, "runtime_file_snapshot", StringComparison.OrdinalIgnoreCase)
            || string.Equals(section.Purpose, "current_file_context", StringComparison.OrdinalIgnoreCase)
            || string.Equals(section.Purpose, "selected_code", StringComparison.OrdinalIgnoreCase);
    }

    private static SectionMatch? TryFindAnchoredSectionMatch(
        CodeContextSection section,
        IReadOnlyList<string> sectionLines,
        IReadOnlyList<string> oldLines,
        DiffHunk hunk)
    {
        var sectionStart = section.StartLine.GetValueOrDefault(1);
        var candidateOffset = hunk.OldStart - sectionStart;
        if (candidateOffset < 0)
        {
            return null;
        }

        if (candidateOffset + oldLines.Count > sectionLines.Count)
        {
            return null;
        }

        for (var index = 0; index < oldLines.Count; index++)
        {
            if (!string.Equals(
                sectionLines[candidateOffset + index],
                oldLines[index],
                StringComparison.Ordinal))
            {
                return null;
            }
        }

        if (section.EndLine.HasValue && (hunk.OldStart + hunk.OldCount - 1) > section.EndLine.Value)
        {
            return null;
        }

        return new SectionMatch(section, candidateOffset);
    }

    /// <summary>
    /// Lazily yields every start index where candidate appears as consecutive, exactly equal lines
    /// of source, overlapping hits included. An empty or longer candidate yields nothing.
    /// </summary>
    private static IEnumerable<int> FindSequence(IReadOnlyList<string> source, IReadOnlyList<string> candidate)
    {
        if (candidate.Count == 0 || candidate.Count > source.Count)
        {
            yield break;
        }

        for (var sourceIndex = 0; sourceIndex <= source.Count - candidate.Count; sourceIndex++)
        {
            var isMatch = true;

            for (var candidateIndex = 0; candidateIndex < candidate.Count; candidateIndex++)
            {
                if (!string.Equals(source[sourceIndex + candidateIndex], candidate[candidateIndex], StringComparison.Ordinal))
                {
                    isMatch = false;
                    break;
                }
            }

            if (isMatch)
            {
                yield return sourceIndex;
            }
        }
    }

    /// <summary>
    /// A trailing newline leaves an empty last element, so "a\nb\n" gives three lines, and line
    /// numbers map directly to indexes.
    /// </summary>
    private static string[] SplitLines(string content)
    {
        return content
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n');
    }

    /// <summary>
    /// Flags a hunk that replaces most of a section with little context: old lines covering at
    /// least 60% of the section, 20 or more removed lines, some added and at most 3 unchanged. A
    /// 100-line section with 70 removed, 50 added and 2 context lines gives OldCount 72, ratio
    /// 0.72, so it is flagged. Sections with a line range under 80 lines, and objectives asking for
    /// a rewrite, are never flagged.
    /// </summary>
    private static bool IsOverbroadSectionRewrite(DiffHunk hunk, CodeContextSection section, Models.AgentIntent intent)
    {
        var sourceLines = SplitLines(section.Content);
        if (sourceLines.Length == 0)
        {
            return false;
        }

        if (AllowsWholeSectionRewrite(intent))
        {
            return false;
        }

        var hasScopedRange = section.StartLine.HasValue || section.EndLine.HasValue;
        if (hasScopedRange && sourceLines.Length < 80)
        {
            return false;
        }

        var deletedLines = hunk.Lines.Count(line => line.Prefix == '-');
        var addedLines = hunk.Lines.Count(line => line.Prefix == '+');
        var unchangedLines = hunk.Lines.Count(line => line.Prefix == ' ');
        var rewriteRatio = (double)hunk.OldCount / Math.Max(1, sourceLines.Length);

        return rewriteRatio >= 0.6 && deletedLines >= 20 && addedLines > 0 && unchangedLines <= 3;
    }

    private static bool LooksLikeCommentLine(string line)
    {
        var trimmed = line.TrimStart();
        return trimmed.StartsWith("//", StringComparison.Ordinal)
            || trimmed.StartsWith("/*", StringComparison.Ordinal)
            || trimmed.StartsWith("*", StringComparison.Ordinal)
            || trimmed.StartsWith("///", StringComparison.Ordinal)
            || trimmed.StartsWith("<!--", StringComparison.Ordinal)
            || trimmed.StartsWith("#", StringComparison.Ordinal);
    }

    /// <summary>
    /// Looks only at added, non-blank lines. Indentation mixing spaces and tabs always counts as
    /// broken, and so does using the opposite character from the section's dominant style. When the
    /// section's style is Unknown, only mixing is caught.
    /// </summary>
    private static bool HasBrokenFormatting(DiffHunk hunk, CodeContextSection section)
    {
        var sourceStyle = DetectIndentationStyle(SplitLines(section.Content));

        var addedLines = hunk.Lines.Where(line => line.Prefix == '+').Select(line => line.Content);
        foreach (var line in addedLines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var indentation = GetIndentation(line);
            var usesSpaces = indentation.Contains(' ');
            var usesTabs = indentation.Contains('\t');

            if (usesSpaces && usesTabs)
            {
                return true;
            }

            if (sourceStyle == IndentationStyle.Spaces && usesTabs)
            {
                return true;
            }

            if (sourceStyle == IndentationStyle.Tabs && usesSpaces)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the leading run of char.IsWhiteSpace characters, so other Unicode spaces count as
    /// indentation without counting as a space or a tab in the checks.
    /// </summary>
    private static string GetIndentation(string line)
    {
        var length = 0;
        while (length < line.Length && char.IsWhiteSpace(line[length]))
        {
            length++;
        }

        return line[..length];
    }

    /// <summary>
    /// An indented line counts as a tab line when its indentation holds any tab, otherwise as a
    /// space line; unindented and blank lines are ignored. Ties go to Spaces, so 3 space lines and
    /// 3 tab lines give Spaces, and no indented lines give Unknown.
    /// </summary>
    private static IndentationStyle DetectIndentationStyle(IEnumerable<string> lines)
    {
        var spaces = 0;
        var tabs = 0;

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var indentation = GetIndentation(line);
            if (indentation.Length == 0)
            {
                continue;
            }

            if (indentation.Contains('\t'))
            {
                tabs++;
            }
            else if (indentation.Contains(' '))
            {
                spaces++;
            }
        }

        if (spaces == 0 && tabs == 0)
        {
            return IndentationStyle.Unknown;
        }

        return spaces >= tabs ? IndentationStyle.Spaces : IndentationStyle.Tabs;
    }

    /// <summary>
    /// StartIndex is the zero-based line offset of the match within the section's content.
    /// </summary>
    private readonly record struct SectionMatch(CodeContextSection Section, int StartIndex);

    private enum IndentationStyle
    {
        Unknown,
        Spaces,
        Tabs
    }

    /// <summary>
    /// Requires blocks per HasStructuredBlocks, then checks each block by its type after trimming
    /// and lowercasing. Text blocks need non-blank text that is not serialized JSON, lists need
    /// items with no JSON item, code needs content, and tables need columns and rows. Unknown types
    /// are rejected, with the type reported as written.
    /// </summary>
    private static string[] ValidateStructuredGenerateResult(Models.GenerateResult generate)
    {
        var issues = new List<string>();
        if (!generate.HasStructuredBlocks)
        {
            issues.Add("Generate result requires non-empty blocks for direct-answer/example responses.");
            return issues.ToArray();
        }

        foreach (var rawBlock in generate.Blocks)
        {
            var type = (rawBlock.Type ?? string.Empty).Trim().ToLowerInvariant();
            switch (type)
            {
                case "paragraph" or "heading" or "narration" or "note":
                    if (string.IsNullOrWhiteSpace(rawBlock.Text))
                    {
                        issues.Add($"Generate block '{type}' requires non-empty text.");
                    }
                    else if (LooksLikeSerializedJson(rawBlock.Text))
                    {
                        issues.Add($"Generate block '{type}' must not embed serialized JSON.");
                    }
                    break;
                case "list":
                    var items = rawBlock.Items ?? Array.Empty<string>();
                    if (items.Count == 0)
                    {
                        issues.Add("Generate block 'list' requires non-empty items.");
                        break;
                    }

                    // Stops at the first JSON item, so one list adds at most one such issue.
                    foreach (var item in items)
                    {
                        if (LooksLikeSerializedJson(item))
                        {
                            issues.Add("Generate list items must not embed serialized JSON.");
                            break;
                        }
                    }
                    break;
                case "code":
                    if (string.IsNullOrWhiteSpace(rawBlock.Content))
                    {
                        issues.Add("Generate block 'code' requires non-empty content.");
                    }
                    break;
                case "table":
                    var columns = rawBlock.Columns;
                    if (columns is null || columns.Count == 0)
                    {
                        issues.Add("Generate block 'table' requires non-empty columns.");
                        break;
                    }

                    // Rows are checked only when columns exist, so a table lacking both reports
                    // only the columns issue.
                    var rows = rawBlock.Rows;
                    if (rows is null || rows.Count == 0)
                    {
                        issues.Add("Generate block 'table' requires non-empty rows.");
                    }
                    break;
                default:
                    issues.Add($"Generate block type '{rawBlock.Type}' is not supported.");
                    break;
            }
        }

        return issues.ToArray();
    }

    /// <summary>
    /// True only when the trimmed text is bracketed as an object or an array and also parses as
    /// JSON. "[1, 2]" is true, while "[see note]" is false because parsing fails. Text shorter than
    /// two characters is never counted as JSON.
    /// </summary>
    private static bool LooksLikeSerializedJson(string? value)
    {
        var content = (value ?? string.Empty).Trim();
        if (content.Length < 2)
        {
            return false;
        }

        var looksLikeObject = content.StartsWith('{') && content.EndsWith('}');
        var looksLikeArray = content.StartsWith('[') && content.EndsWith(']');
        if (!looksLikeObject && !looksLikeArray)
        {
            return false;
        }

        try
        {
            _ = JsonDocument.Parse(content);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
