/*
 * Grades a previewed patch against its change plan. It parses the unified diff into line counts,
 * changed files and touched identifiers, checks each planned operation for matching evidence, and
 * combines those results with file, symbol, size and formatting checks into a score and one
 * status. Validate drives the whole run: the check helpers append to shared warning and error
 * lists, and DetermineStatus then reads those lists, partly by matching message text. RemoveSymbol
 * operations are judged from whole-file removal proofs computed once up front, and when every
 * proof succeeds the bulk-deletion and full-rewrite checks are skipped. Only strict-authority
 * operations feed the score, unless the plan has none.
 */
namespace GarneTo.Api.Core.Agent.Patching.Planning;

using System.Text.RegularExpressions;
using GarneTo.Api.Core.Agent.Patching.Engine;

public sealed class PatchCoverageValidator : IPatchCoverageValidator
{
    /// <summary>
    /// Thresholds for bulk-deletion detection. A file needs at least 100 lines to be checked, and
    /// losing half or more of its lines counts as bulk loss. Significant lines need at least 4
    /// characters.
    /// </summary>
    private const int BulkContentLossMinimumFileLines = 100;
    private const double BulkContentLossRatio = 0.5;
    private const int SignificantLineMinimumLength = 4;

    /// <summary>
    /// The order of steps matters here. The removal verdicts must exist before EvaluateOperation,
    /// the bulk-loss check and the full-rewrite check run, because all three read them. All
    /// warnings and errors must be collected before DetermineStatus, which reads them.
    /// </summary>
    public PatchCoverageValidationResult Validate(ChangePlan plan, PatchPreviewResult preview)
    {
        // A null diff or content is treated as empty, so a missing preview yields zero counts and
        // later a NoOp or failure status rather than an exception.
        var diff = preview.UnifiedDiff ?? string.Empty;
        var originalContent = preview.OriginalContent ?? string.Empty;
        var proposedContent = preview.ProposedContent ?? string.Empty;
        // Counts are taken by regex over the raw diff text, so they cover every file in the diff,
        // not only the target path.
        var diffStats = ExtractDiffStats(diff);
        var warnings = new List<string>();
        var errors = new List<string>();

        var expectedFiles = BuildExpectedFiles(plan);
        // Falls back to the preview's target path when the diff has no "+++ b/" headers, so a
        // headerless diff still counts as changing that file.
        var actualFiles = ExtractChangedFiles(diff, preview.TargetPath);
        var expectedSymbols = BuildExpectedSymbols(plan);
        var actualTouchedSymbols = ExtractTouchedSymbols(diff, plan.Language);
        // Authority-derived operations are the only ones the score judges strictly.
        var strictOperationIds = plan.Operations
            .Where(IsStrictCoverageOperation)
            .Select(operation => operation.Id)
            .ToHashSet(StringComparer.Ordinal);

        // Prove each RemoveSymbol from the whole file once, and judge the operation from that proof
        // rather than from the operation's diff lines: diff lines can credit a change to the wrong
        // declaration of the same name, or miss a body that was hollowed out in place.
        var removalVerdicts = plan.Operations
            .Where(operation => operation.Type == ChangeOperationType.RemoveSymbol
                && !string.IsNullOrWhiteSpace(operation.TargetSymbol))
            .ToDictionary(
                operation => operation.Id,
                operation => SymbolRemovalIntent.WasRemoved(
                    operation.TargetSymbol, originalContent, proposedContent),
                StringComparer.Ordinal);
        // True only when the plan has at least one RemoveSymbol verdict and every verdict proved
        // removal. Removing a whole symbol legitimately deletes many lines, so this flag turns off
        // the bulk-loss and full-rewrite checks below.
        var anyRemovalVerdict = removalVerdicts.Count > 0
            && removalVerdicts.Values.All(removed => removed);

        // Every operation is evaluated, free-form steps included. The full array goes into the
        // report and into DetermineStatus, while only the filtered set below drives the score.
        var allResults = plan.Operations.Select(operation => EvaluateOperation(
            operation,
            diff,
            diffStats,
            expectedSymbols,
            actualTouchedSymbols,
            actualFiles,
            removalVerdicts)).ToArray();

        // The score counts strict operations only; free-form steps count only when the plan has
        // no strict operations at all.
        var results = strictOperationIds.Count == 0
            ? allResults
            : allResults.Where(result => strictOperationIds.Contains(result.OperationId)).ToArray();

        // Satisfied and partial are exclusive per result, because EvaluateOperation clears
        // PartiallySatisfied when Satisfied is set.
        var satisfied = results.Count(result => result.Satisfied);
        var partial = results.Count(result => result.PartiallySatisfied);
        // Max(1, ...) keeps an empty operation list from dividing by zero; such a plan scores 0.
        var denominator = Math.Max(1, results.Length);
        // A partial operation counts half, rounded to three places. Example: 3 strict operations
        // with 2 satisfied and 1 partial give (2 + 0.5) / 3 = 0.833.
        var score = Math.Round((satisfied + (partial * 0.5d)) / denominator, 3);

        ValidateFileCoverage(plan, expectedFiles, actualFiles, warnings, errors);
        ValidateSymbolCoverage(plan, expectedSymbols, actualTouchedSymbols, warnings, errors);
        // Returns true only when the bulk-loss error was added. That error then forces
        // PatchCoverageFailed ahead of every other status.
        var bulkContentLoss = ValidateDiffSizeAndNoise(plan, diffStats, diff, originalContent, proposedContent, warnings, errors, anyRemovalVerdict);

        // Skipped when every RemoveSymbol verdict proved removal, since deleting whole
        // declarations can change most lines of a file.
        var fullRewriteDetected = IsLikelyFullRewrite(originalContent, proposedContent, diffStats.Added, diffStats.Removed)
            && !anyRemovalVerdict;
        if (fullRewriteDetected && !plan.CoverageRequirement.AllowFullFileRewrite)
        {
            // DetermineStatus repeats this condition and maps it to FullRewriteNotAllowed. The
            // error text itself also blocks any Complete result.
            errors.Add("Full-file rewrite detected without explicit full-rewrite operation.");
        }

        var removalMissed = false;
        string? missedRemovalSymbol = null;
        // Checks the free-text objective. A non-null result is used as the symbol name that the
        // request asked to be removed.
        var removalMessage = SymbolRemovalIntent.Resolve(plan.Objective);
        // Applies only when the plan has no explicit RemoveSymbol operation, so the same symbol is
        // not reported twice by this block and the loop below. An empty diff is not flagged here.
        if (removalMessage is not null
            && !plan.Operations.Any(operation => operation.Type == ChangeOperationType.RemoveSymbol)
            && SymbolRemovalIntent.SurvivedRemoval(removalMessage, originalContent, proposedContent)
            && diffStats.Changed > 0)
        {
            removalMissed = true;
            missedRemovalSymbol = removalMessage;
            errors.Add($"Requested removal of '{removalMessage}' was not applied - it is still present in the proposed content. Remove the declaration the request named.");
        }

        // Each explicit RemoveSymbol operation whose target still exists in the proposed content
        // adds its own error. This happens even when the diff is empty.
        foreach (var operation in plan.Operations)
        {
            if (operation.Type == ChangeOperationType.RemoveSymbol
                && SymbolRemovalIntent.SurvivedRemoval(operation.TargetSymbol, originalContent, proposedContent))
            {
                removalMissed = true;
                // Keeps the first symbol found, whether from the objective check above or from the
                // earliest operation in plan order.
                missedRemovalSymbol ??= operation.TargetSymbol;
                errors.Add($"Requested removal of '{operation.TargetSymbol}' was not applied - it is still present in the proposed content. Remove the declaration the request named.");
            }
        }

        var anySatisfied = results.Any(result => result.Satisfied || result.PartiallySatisfied);
        // No changed lines at all, or strict operations exist but none of the scored results shows
        // even partial evidence.
        var noOp = diffStats.Changed == 0 || (strictOperationIds.Count > 0 && !anySatisfied);
        if (noOp)
        {
            warnings.Add("Patch has no semantic operation evidence.");
        }

        // Receives allResults rather than the scored subset, so its "no satisfied operation" test
        // also counts free-form steps.
        var status = DetermineStatus(
            plan,
            score,
            allResults,
            warnings,
            errors,
            fullRewriteDetected,
            noOp,
            diffStats,
            hasStrictOperations: strictOperationIds.Count > 0,
            bulkContentLoss,
            removalMissed);

        // The three flags are derived from the status alone. PatchCoverageFailed,
        // RequiresClarification and the refusal statuses all count as unsafe, while NoOp,
        // OverApplied and UnderApplied set none of the flags.
        var report = new PatchCoverageReport
        {
            IsComplete = status is PatchCoverageStatus.Complete or PatchCoverageStatus.Satisfied,
            IsPartial = status is PatchCoverageStatus.Partial or PatchCoverageStatus.PartialPatchPreview,
            IsUnsafe =
                status is PatchCoverageStatus.Unsafe or PatchCoverageStatus.FormattingOnlyNoise or PatchCoverageStatus.FullRewriteNotAllowed or PatchCoverageStatus.RefusedMissingRangeOrSymbol or PatchCoverageStatus.RequiresClarification or PatchCoverageStatus.UnsafeUnrelatedChanges or PatchCoverageStatus.PatchCoverageFailed,
            CoverageScore = score,
            OperationResults = allResults,
            ExpectedFiles = expectedFiles,
            ActualChangedFiles = actualFiles,
            ExpectedSymbols = expectedSymbols,
            RemovalMissed = removalMissed,
            MissedRemovalSymbol = missedRemovalSymbol,
            ActualTouchedSymbols = actualTouchedSymbols,
            DiffStats = diffStats,
            CoverageWarnings = warnings,
            CoverageErrors = errors,
            Status = status,
        };

        return new PatchCoverageValidationResult
        {
            Status = status,
            Report = report,
        };
    }

    private static DiffStats ExtractDiffStats(string diff)
    {
        // A line starting with "+" counts as added unless "++" and whitespace follow, which
        // excludes "+++ b/file" headers. Removed lines are counted the same way against "--- "
        // headers.
        var added = Regex.Matches(diff, "^\\+(?!\\+\\+\\s)", RegexOptions.Multiline).Count;
        var removed = Regex.Matches(diff, "^-(?!--\\s)", RegexOptions.Multiline).Count;
        // A hunk is a line starting "@@ " that contains a second "@@", as in "@@ -1,3 +1,4 @@".
        var hunks = Regex.Matches(diff, "^@@\\s.*@@", RegexOptions.Multiline).Count;
        return new DiffStats
        {
            Added = added,
            Removed = removed,
            Hunks = hunks,
        };
    }

    /// <summary>
    /// The union of the plan's expected files, each operation's target path and the plan's own
    /// target path. Paths are normalized and compared case-insensitively, so "src\A.cs" and
    /// "SRC/a.cs" collapse to one entry.
    /// </summary>
    private static IReadOnlyList<string> BuildExpectedFiles(ChangePlan plan)
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in plan.ExpectedFiles ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(file))
            {
                files.Add(NormalizePath(file));
            }
        }

        foreach (var op in plan.Operations ?? Array.Empty<ChangePlanOperation>())
        {
            if (!string.IsNullOrWhiteSpace(op.TargetPath))
            {
                files.Add(NormalizePath(op.TargetPath));
            }
        }

        if (!string.IsNullOrWhiteSpace(plan.TargetPath))
        {
            files.Add(NormalizePath(plan.TargetPath));
        }

        return files.ToArray();
    }

    /// <summary>
    /// Combines the plan's declared symbols with the target symbols of strict operations, trimmed
    /// and case-insensitive.
    /// </summary>
    private static IReadOnlyList<string> BuildExpectedSymbols(ChangePlan plan)
    {
        var symbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var symbol in plan.ExpectedSymbols ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(symbol))
            {
                symbols.Add(symbol.Trim());
            }
        }

        foreach (var op in plan.Operations ?? Array.Empty<ChangePlanOperation>())
        {
            // An insert with literal text is judged by that text, so its target symbol is not
            // required to appear among the touched symbols.
            if (op.Type == ChangeOperationType.InsertStatement && !string.IsNullOrWhiteSpace(op.InsertText))
            {
                continue;
            }

            if (!IsStrictCoverageOperation(op))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(op.TargetSymbol))
            {
                symbols.Add(op.TargetSymbol.Trim());
            }
        }

        return symbols.ToArray();
    }

    private static IReadOnlyList<string> ExtractChangedFiles(string diff, string fallbackPath)
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Takes the path after "+++ b/", the new-side name in a git-style diff. Lines such as "+++
        // /dev/null" do not match.
        var matches = Regex.Matches(diff, "^\\+\\+\\+\\s+b/(?<file>.+)$", RegexOptions.Multiline);
        foreach (Match match in matches)
        {
            var file = match.Groups["file"].Value.Trim();
            if (!string.IsNullOrWhiteSpace(file))
            {
                files.Add(NormalizePath(file));
            }
        }

        if (files.Count == 0 && !string.IsNullOrWhiteSpace(fallbackPath))
        {
            files.Add(NormalizePath(fallbackPath));
        }

        return files.ToArray();
    }

    /// <summary>
    /// Collects identifiers seen on added, removed and context lines of the diff. These are
    /// compared against expected symbols, both in ValidateSymbolCoverage and in EvaluateOperation's
    /// symbol match.
    /// </summary>
    private static IReadOnlyList<string> ExtractTouchedSymbols(string diff, string language)
    {
        var symbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lines = diff.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var isCSharp = string.Equals(language, "csharp", StringComparison.OrdinalIgnoreCase)
            || string.Equals(language, "c#", StringComparison.OrdinalIgnoreCase);

        foreach (var raw in lines)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            // Leading whitespace is trimmed before the prefix test. A line that then lacks a diff
            // prefix is given a space, so its whole text becomes content instead of losing its
            // first character.
            var line = raw.TrimStart();
            if (!line.StartsWith("+", StringComparison.Ordinal)
                && !line.StartsWith("-", StringComparison.Ordinal)
                && !line.StartsWith(" ", StringComparison.Ordinal))
            {
                if (line.StartsWith("@@", StringComparison.Ordinal) || line.StartsWith("---", StringComparison.Ordinal) || line.StartsWith("+++", StringComparison.Ordinal))
                {
                    continue;
                }

                line = " " + line;
            }

            // Drops the one-character diff prefix. Example: "+    if (Foo(x))" gives the content
            // "if (Foo(x))".
            var content = line.Length > 0 ? line[1..].Trim() : string.Empty;
            if (content.Length == 0)
            {
                continue;
            }

            if (isCSharp)
            {
                // Any identifier followed by "(" counts, whether it is a call or a declaration. In
                // "if (Foo(x))" this finds "if", which IsKeyword rejects, and "Foo", which is
                // kept.
                var methodMatches = Regex.Matches(content, @"\b(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*\(", RegexOptions.CultureInvariant);
                foreach (Match match in methodMatches)
                {
                    var name = match.Groups["name"].Value;
                    if (IsKeyword(name))
                    {
                        continue;
                    }

                    symbols.Add(name);
                }

                // Also records type names from declarations, such as "Widget" in "public sealed
                // class Widget".
                var declMatches = Regex.Matches(content, @"\b(class|struct|interface|enum)\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)", RegexOptions.CultureInvariant);
                foreach (Match match in declMatches)
                {
                    symbols.Add(match.Groups["name"].Value);
                }
            }
            else
            {
                // Other languages have no call pattern, so every word-like token of three or more
                // characters is kept.
                var tokenMatches = Regex.Matches(content, @"\b[A-Za-z_][A-Za-z0-9_]{2,}\b", RegexOptions.CultureInvariant);
                foreach (Match match in tokenMatches)
                {
                    symbols.Add(match.Value);
                }
            }
        }

        // At most 256 symbols are returned, which bounds the later Contains lookups against large
        // diffs.
        return symbols.Take(256).ToArray();
    }

    /// <summary>
    /// Trims the line and collapses each run of whitespace to a single space, so re-indented or
    /// re-spaced copies compare equal.
    /// </summary>
    private static string NormalizeEvidenceLine(string? value)
        => Regex.Replace((value ?? string.Empty).Trim(), @"\s+", " ");

    /// <summary>
    /// Looser match for an insert that is close but not exact, used only to grant partial credit.
    /// </summary>
    private static bool IsLikelyRelatedInsert(string line, ChangePlanOperation operation)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        // A line that contains the operation's description text anywhere, ignoring case, counts as
        // related.
        if (!string.IsNullOrWhiteSpace(operation.Description)
            && line.Contains(operation.Description, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(operation.InsertText))
        {
            var normalizedLine = NormalizeEvidenceLine(line).ToLowerInvariant();
            var normalizedExpected = NormalizeEvidenceLine(operation.InsertText).ToLowerInvariant();
            // Containment is tested both ways. Example: expected "return x;" and added line "
            // return   x; // done" normalize to "return x;" and "return x; // done", and the line
            // contains the expected text.
            if (normalizedExpected.Length > 0
                && (normalizedLine.Contains(normalizedExpected, StringComparison.Ordinal)
                    || normalizedExpected.Contains(normalizedLine, StringComparison.Ordinal)))
            {
                return true;
            }
        }

        return false;
    }

    private static OperationCoverageResult EvaluateOperation(
        ChangePlanOperation operation,
        string diff,
        DiffStats stats,
        IReadOnlyList<string> expectedSymbols,
        IReadOnlyList<string> touchedSymbols,
        IReadOnlyList<string> actualFiles,
        IReadOnlyDictionary<string, bool> removalVerdicts)
    {
        // Added and removed lines come from the whole diff, not from the operation's target file.
        // Only targetFileChanged ties the evidence to the file.
        var addedLines = ExtractChangedLines(diff, '+');
        var removedLines = ExtractChangedLines(diff, '-');
        var normalizedTargetPath = NormalizePath(operation.TargetPath);
        var targetFileChanged = actualFiles.Contains(normalizedTargetPath, StringComparer.OrdinalIgnoreCase);
        // True when the operation names no symbol, when the symbol was touched, or when it is
        // among the expected symbols. BuildExpectedSymbols already puts most strict operations'
        // own target symbols in that list.
        var symbolMatch = string.IsNullOrWhiteSpace(operation.TargetSymbol)
            || touchedSymbols.Contains(operation.TargetSymbol, StringComparer.OrdinalIgnoreCase)
            || expectedSymbols.Contains(operation.TargetSymbol, StringComparer.OrdinalIgnoreCase);

        var satisfied = false;
        var partial = false;
        string? missingReason = null;

        switch (operation.Type)
        {
            case ChangeOperationType.InsertStatement:
                if (operation.AlreadySatisfied)
                {
                    // The statement is already in place, so no bytes change and there is nothing
                    // left to insert.
                    satisfied = true;
                    partial = false;
                    missingReason = null;
                }
                else if (!string.IsNullOrWhiteSpace(operation.InsertText))
                {
                    // With literal text, full satisfaction needs an added line that equals the
                    // text after whitespace normalization, ignoring case.
                    var expectedInsert = NormalizeEvidenceLine(operation.InsertText);
                    satisfied = targetFileChanged
                        && addedLines.Any(line => string.Equals(NormalizeEvidenceLine(line), expectedInsert, StringComparison.OrdinalIgnoreCase));
                    // Partial credit applies only when no exact line exists but some added line
                    // contains, or is contained in, the expected text or the description.
                    partial = targetFileChanged
                        && !satisfied
                        && addedLines.Any(line => IsLikelyRelatedInsert(line, operation));

                    missingReason = satisfied || partial
                        ? null
                        : $"Expected inserted statement was not found: {operation.InsertText}";
                }
                else
                {
                    // No literal text to match: any added line in the target file counts, and a
                    // matching symbol makes it full rather than partial satisfaction.
                    satisfied = targetFileChanged && addedLines.Count > 0 && symbolMatch;
                    partial = targetFileChanged && addedLines.Count > 0 && !symbolMatch;
                    missingReason = satisfied || partial
                        ? null
                        : "No inserted statement evidence in target scope.";
                }

                break;

            case ChangeOperationType.RemoveSymbol:
                // Satisfied carries the whole-file removal proof computed once per operation.
                satisfied = removalVerdicts.TryGetValue(operation.Id, out var leftStanding) && leftStanding;
                // A change in the target file that removes lines, without proof the symbol is
                // gone, earns only partial credit.
                partial = !satisfied && targetFileChanged && removedLines.Count > 0;
                missingReason = satisfied
                    ? null
                    : $"'{operation.TargetSymbol}' is still present after the patch.";
                break;

            case ChangeOperationType.ReplaceStatement:
                // Needs both added and removed lines. Either one alone gives partial credit.
                satisfied = targetFileChanged && addedLines.Count > 0 && removedLines.Count > 0;
                partial = targetFileChanged && (addedLines.Count > 0 || removedLines.Count > 0);
                missingReason = satisfied || partial ? null : "Missing replace evidence (added + removed lines).";
                break;

            case ChangeOperationType.ModifyMethodBody:
                // Without a symbol match, added lines in the target file still give partial
                // credit.
                satisfied = targetFileChanged && addedLines.Count > 0 && symbolMatch;
                partial = targetFileChanged && addedLines.Count > 0;
                missingReason = satisfied || partial ? null : "Method body change evidence missing.";
                break;

            case ChangeOperationType.AddMethod:
                satisfied = targetFileChanged && addedLines.Any(line => line.Contains("(", StringComparison.Ordinal) && line.Contains(")", StringComparison.Ordinal));
                partial = targetFileChanged && addedLines.Count > 0;
                missingReason = satisfied || partial ? null : "No new method signature evidence detected.";
                break;

            case ChangeOperationType.AddClass:
                // Looks for the literal "class " (with trailing space) on an added line.
                satisfied = targetFileChanged && addedLines.Any(line => line.Contains("class ", StringComparison.Ordinal));
                partial = targetFileChanged && addedLines.Count > 0;
                missingReason = satisfied || partial ? null : "No class addition evidence detected.";
                break;

            case ChangeOperationType.AddProperty:
                // Only accessors written as "{ get;" or "{get;" count. Other property forms give
                // partial credit at most.
                satisfied = targetFileChanged && addedLines.Any(line => line.Contains("{ get;", StringComparison.Ordinal) || line.Contains("{get;", StringComparison.Ordinal));
                partial = targetFileChanged && addedLines.Count > 0;
                missingReason = satisfied || partial ? null : "No property addition evidence detected.";
                break;

            case ChangeOperationType.AddImport:
                // An added line that begins, after indentation, with "using " or "import " counts.
                satisfied = targetFileChanged && addedLines.Any(line => line.TrimStart().StartsWith("using ", StringComparison.Ordinal) || line.TrimStart().StartsWith("import ", StringComparison.Ordinal));
                partial = targetFileChanged && addedLines.Count > 0;
                missingReason = satisfied || partial ? null : "No import/using evidence detected.";
                break;

            case ChangeOperationType.RenameSymbol:
                // Needs added and removed lines plus a symbol match. A one-sided change gives
                // partial credit.
                satisfied = targetFileChanged && addedLines.Count > 0 && removedLines.Count > 0 && symbolMatch;
                partial = targetFileChanged && (addedLines.Count > 0 || removedLines.Count > 0);
                missingReason = satisfied || partial ? null : "No rename evidence detected.";
                break;

            case ChangeOperationType.UpdateConfigValue:
                satisfied = targetFileChanged && addedLines.Count > 0 && removedLines.Count > 0;
                // Removed lines alone give no credit here, unlike ReplaceStatement.
                partial = targetFileChanged && addedLines.Count > 0;
                missingReason = satisfied || partial ? null : "Config value update evidence missing.";
                break;

            case ChangeOperationType.AddTest:
                // Checks whether any changed path contains "test" or "spec", ignoring case. The
                // operation's own target file is not required to change for full credit.
                satisfied = actualFiles.Any(file => file.Contains("test", StringComparison.OrdinalIgnoreCase) || file.Contains("spec", StringComparison.OrdinalIgnoreCase)) && addedLines.Count > 0;
                partial = targetFileChanged && addedLines.Count > 0;
                missingReason = satisfied || partial ? null : "No test-file/test-symbol evidence detected.";
                break;

            case ChangeOperationType.ModifyMarkupElement:
            case ChangeOperationType.ModifyStyleRule:
                satisfied = targetFileChanged && addedLines.Count + removedLines.Count > 0;
                // Partial is set equal to satisfied, so once merged below these types never report
                // PartiallySatisfied.
                partial = satisfied;
                missingReason = satisfied ? null : "No markup/style operation evidence detected.";
                break;

            case ChangeOperationType.ReplaceSelectedRange:
                // Full credit requires at least one hunk and exactly one changed file in the whole
                // diff. Several changed files drop it to partial.
                satisfied = targetFileChanged && stats.Hunks >= 1 && actualFiles.Count == 1;
                partial = targetFileChanged && stats.Hunks >= 1;
                missingReason = satisfied || partial ? null : "Selected range replacement evidence missing.";
                break;

            case ChangeOperationType.FullFileRewrite:
                satisfied = targetFileChanged && addedLines.Count + removedLines.Count > 0;
                partial = satisfied;
                missingReason = satisfied ? null : "No full-file rewrite evidence detected.";
                break;

            default:
                satisfied = targetFileChanged && addedLines.Count > 0;
                // Unknown types get partial credit for any change to the target file, even one
                // with no added lines.
                partial = targetFileChanged;
                missingReason = satisfied || partial ? null : "No operation evidence detected.";
                break;
        }

        return new OperationCoverageResult
        {
            OperationId = operation.Id,
            OperationType = operation.Type,
            TargetPath = operation.TargetPath,
            TargetSymbol = operation.TargetSymbol,
            Satisfied = satisfied,
            PartiallySatisfied = !satisfied && partial,
            Evidence = operation.Description,
            MissingReason = missingReason,
            AddedEvidenceLines = addedLines.Take(6).ToArray(),
            RemovedEvidenceLines = removedLines.Take(6).ToArray(),
        };
    }

    private static void ValidateFileCoverage(
        ChangePlan plan,
        IReadOnlyList<string> expectedFiles,
        IReadOnlyList<string> actualFiles,
        ICollection<string> warnings,
        ICollection<string> errors)
    {
        // Any file in the diff that was not expected becomes an error. DetermineStatus later maps
        // that error text to UnsafeUnrelatedChanges.
        var unexpected = actualFiles.Where(file => !expectedFiles.Contains(file, StringComparer.OrdinalIgnoreCase)).ToArray();
        if (unexpected.Length > 0)
        {
            errors.Add($"Unexpected changed files detected: {string.Join(", ", unexpected)}.");
        }

        // An expected file that was left unchanged is only a warning. It still blocks a Complete
        // status, which requires no warnings.
        var expectedButMissing = expectedFiles.Where(file => !actualFiles.Contains(file, StringComparer.OrdinalIgnoreCase)).ToArray();
        if (expectedButMissing.Length > 0)
        {
            warnings.Add($"Expected files were not changed: {string.Join(", ", expectedButMissing)}.");
        }

        if (plan.RequiresClarification)
        {
            warnings.Add("Change plan indicates clarification is required.");
        }
    }

    private static void ValidateSymbolCoverage(
        ChangePlan plan,
        IReadOnlyList<string> expectedSymbols,
        IReadOnlyList<string> actualSymbols,
        ICollection<string> warnings,
        ICollection<string> errors)
    {
        // With no expected symbols there is nothing to check, so RequireExpectedSymbolTouch cannot
        // fail.
        if (expectedSymbols.Count == 0)
        {
            return;
        }

        var missing = expectedSymbols.Where(symbol => !actualSymbols.Contains(symbol, StringComparer.OrdinalIgnoreCase)).ToArray();
        if (missing.Length > 0)
        {
            warnings.Add($"Expected symbols not touched: {string.Join(", ", missing)}.");
        }

        // Errors only when every expected symbol is missing. Touching one of three leaves just the
        // warning.
        if (plan.CoverageRequirement.RequireExpectedSymbolTouch && missing.Length == expectedSymbols.Count)
        {
            errors.Add("None of the expected symbols were touched.");
        }
    }

    /// <summary>
    /// Describes a candidate that would delete most of a file the request asked to be repaired, or
    /// null when the candidate leaves the file's declarations alone (or the file is too small for
    /// deletion to be a mistake).
    /// </summary>
    internal static string? DescribeBulkContentLoss(
        bool allowFullFileRewrite,
        string? original,
        string? proposed,
        double? lossRatio = null,
        int? minimumFileLines = null)
    {
        // A permitted full rewrite is never reported as content loss.
        if (allowFullFileRewrite)
        {
            return null;
        }

        var originalLines = CountLines(original);
        var proposedLines = CountLines(proposed);
        // Example: a 200-line file cut to 80 lines passes both guards. A 60-line file, or any file
        // that grows or keeps its length, returns null.
        if (originalLines < (minimumFileLines ?? BulkContentLossMinimumFileLines) || proposedLines >= originalLines)
        {
            return null;
        }

        // Loss is measured in lines. 200 lines to 80 gives 120 / 200 = 0.6, which reaches the
        // default 0.5 and produces a "60%" message.
        var loss = (double)(originalLines - proposedLines) / originalLines;
        return loss >= (lossRatio ?? BulkContentLossRatio)
            ? $"Patch removes {loss:P0} of the file ({originalLines} lines to {proposedLines}). A targeted " +
              "edit does not delete most of a file — re-issue it as a localized change that preserves the " +
              "declarations it is not meant to touch."
            : null;
    }

    /// <summary>
    /// Describes a candidate that would replace most of a file the request asked to be repaired, or
    /// null when the candidate keeps essentially all of what was there (or the change is too small
    /// for replacement to be the mistake). Measured against the file's OWN significant lines, so a
    /// genuine addition is untouched: everything that was there must still be there, plus more.
    /// </summary>
    internal static string? DescribeBulkContentReplacement(
        string? original,
        string? proposed,
        double retentionFloor,
        int minimumFileLines)
    {
        // The size guard counts raw lines, while the retention ratio below uses only significant
        // lines.
        if (CountLines(original) < minimumFileLines)
        {
            return null;
        }

        var originalLines = SignificantLines(original);
        if (originalLines.Count == 0)
        {
            return null;
        }

        var proposedLines = new HashSet<string>(SignificantLines(proposed), StringComparer.Ordinal);
        // Duplicates in the original are each counted, and each one counts as retained if its text
        // appears anywhere in the proposed file. Example: 40 significant lines with 10 kept give
        // 0.25, below a floor of 0.5, so a message is returned.
        var retained = originalLines.Count(proposedLines.Contains);
        var retention = (double)retained / originalLines.Count;
        if (retention >= retentionFloor)
        {
            return null;
        }

        return $"Edit keeps only {retention:P0} of the file's existing content ({retained} of {originalLines.Count} " +
            "lines). That is a rewrite, not a repair — re-issue it as a change to the file that is there, " +
            "preserving the declarations it is not meant to touch.";
    }

    /// <summary>
    /// The lines worth counting as content. Trimmed, so re-indented copies of a line are the same
    /// line; at least four characters, so blank lines, bare braces and delimiters carry no weight
    /// and a file cannot be "retained" merely by sharing a close brace with itself.
    /// </summary>
    private static List<string> SignificantLines(string? content)
    {
        // Splits on "\n" only; Trim then removes a trailing "\r". A line must have at least four
        // characters and at least one letter or digit, so "});" and "----" are dropped.
        return string.IsNullOrEmpty(content)
            ? []
            : content.Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length >= SignificantLineMinimumLength && line.Any(char.IsLetterOrDigit))
                .ToList();
    }

    /// <summary>
    /// Uses the same arithmetic as DescribeBulkContentLoss with the class defaults. It also adds
    /// the error and returns true, and that result makes DetermineStatus return PatchCoverageFailed
    /// first.
    /// </summary>
    private static bool ValidateNoBulkContentLoss(
        ChangePlan plan,
        string? original,
        string? proposed,
        ICollection<string> errors,
        bool removalSatisfied)
    {
        // Skipped when every RemoveSymbol was proven, because deleting declarations can
        // legitimately shrink a file by half or more.
        if (removalSatisfied || plan.CoverageRequirement.AllowFullFileRewrite)
        {
            return false;
        }

        var originalLines = CountLines(original);
        var proposedLines = CountLines(proposed);
        if (originalLines < BulkContentLossMinimumFileLines || proposedLines >= originalLines)
        {
            return false;
        }

        var lossRatio = (double)(originalLines - proposedLines) / originalLines;
        if (lossRatio < BulkContentLossRatio)
        {
            return false;
        }

        errors.Add($"Patch removes {lossRatio:P0} of the file ({originalLines} lines to {proposedLines}). A targeted " +
            "edit does not delete most of a file — re-issue it as a localized change that preserves the " +
            "declarations it is not meant to touch.");
        return true;
    }

    /// <summary>
    /// Counts the pieces between newlines, so a trailing newline adds one empty line and an empty
    /// or null string gives 0.
    /// </summary>
    private static int CountLines(string? content)
        => string.IsNullOrEmpty(content) ? 0 : content.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').Length;

    /// <summary>
    /// Runs the size and noise checks that depend only on the diff text and the two file contents.
    /// Returns whether bulk content loss was found.
    /// </summary>
    private static bool ValidateDiffSizeAndNoise(
        ChangePlan plan,
        DiffStats stats,
        string diff,
        string original,
        string proposed,
        ICollection<string> warnings,
        ICollection<string> errors,
        bool removalSatisfied)
    {
        // A limit of zero or less turns the changed-line limit off.
        if (stats.Changed > plan.CoverageRequirement.MaxChangedLines
            && plan.CoverageRequirement.MaxChangedLines > 0)
        {
            errors.Add($"Changed line count exceeds allowed range ({stats.Changed} > {plan.CoverageRequirement.MaxChangedLines}).");
        }

        var bulkContentLoss = ValidateNoBulkContentLoss(plan, original, proposed, errors, removalSatisfied);

        if (stats.Added < plan.CoverageRequirement.MinAddedLines)
        {
            warnings.Add($"Added line count below expected minimum ({stats.Added} < {plan.CoverageRequirement.MinAddedLines}).");
        }

        if (stats.Hunks < plan.CoverageRequirement.MinHunkCount)
        {
            warnings.Add($"Hunk count below expected minimum ({stats.Hunks} < {plan.CoverageRequirement.MinHunkCount}).");
        }

        var whitespaceOnlyRatio = ComputeWhitespaceOnlyRatio(diff);
        // Needs at least 8 changed lines, so a small diff of mostly blank lines passes. Example:
        // 10 changed lines of which 8 are blank give exactly 0.8 and trigger the error.
        if (whitespaceOnlyRatio >= 0.8 && stats.Changed >= 8)
        {
            errors.Add("Diff is dominated by whitespace/formatting-only changes.");
        }

        if (LooksLikeFormattingRewrite(diff))
        {
            // This message also contains "formatting-only", so it maps to FormattingOnlyNoise as
            // well.
            errors.Add("Diff appears to be formatting-only rewrite noise.");
        }

        if (LooksLikeImportReorderNoise(diff))
        {
            warnings.Add("Import/using reordering detected; verify it is intentional.");
        }

        if (LooksLikeObjectInitializerExpansion(original, proposed))
        {
            warnings.Add("Object initializer formatting expansion detected.");
        }

        return bulkContentLoss;
    }

    /// <summary>
    /// The checks run in a fixed priority order, and the first match decides. Several statuses are
    /// chosen by matching text in the error list, so rewording those messages changes the outcome.
    /// </summary>
    private static PatchCoverageStatus DetermineStatus(
        ChangePlan plan,
        double score,
        IReadOnlyList<OperationCoverageResult> results,
        IReadOnlyList<string> warnings,
        IReadOnlyList<string> errors,
        bool fullRewriteDetected,
        bool noOp,
        DiffStats stats,
        bool hasStrictOperations,
        bool bulkContentLoss = false,
        bool removalMissed = false)
    {
        if (bulkContentLoss)
        {
            // A broad deletion is a rejected change, not a bad edit: continuing cannot undo it,
            // and "underapplied" invites another identical attempt at a file whose
            // declarations the model has demonstrably decided to keep deleting.
            return PatchCoverageStatus.PatchCoverageFailed;
        }

        if (removalMissed)
        {
            return PatchCoverageStatus.UnderApplied;
        }

        // RequiresClarification outranks every remaining check, including formatting noise and
        // unrelated files.
        if (plan.RequiresClarification)
        {
            return PatchCoverageStatus.RequiresClarification;
        }

        if (fullRewriteDetected && !plan.CoverageRequirement.AllowFullFileRewrite)
        {
            return PatchCoverageStatus.FullRewriteNotAllowed;
        }

        // Matches both the whitespace-dominated and the formatting-rewrite errors from
        // ValidateDiffSizeAndNoise.
        if (errors.Any(error => error.Contains("formatting-only", StringComparison.OrdinalIgnoreCase)))
        {
            return PatchCoverageStatus.FormattingOnlyNoise;
        }

        if (errors.Any(error => error.Contains("Unexpected changed files", StringComparison.OrdinalIgnoreCase)))
        {
            return PatchCoverageStatus.UnsafeUnrelatedChanges;
        }

        // Matches the changed-line limit error. It ranks after unrelated files, so a diff that has
        // both is reported as UnsafeUnrelatedChanges.
        if (errors.Any(error => error.Contains("exceeds allowed range", StringComparison.OrdinalIgnoreCase)))
        {
            return PatchCoverageStatus.OverApplied;
        }

        if (noOp || stats.Changed == 0)
        {
            return PatchCoverageStatus.NoOp;
        }

        // Free-form-only plans are not evaluated against their steps, so there is no complete concept
        // to score against. Preserve the historical behavior for that path only; plans that carry
        // strict operations are judged strictly.
        if (!hasStrictOperations)
        {
            // Free-form-only plans skip scoring: they pass with no errors and fail with any.
            return errors.Count == 0
                ? PatchCoverageStatus.Satisfied
                : PatchCoverageStatus.PatchCoverageFailed;
        }

        // Counts satisfied results across all operations, free-form ones included, not just the
        // scored subset.
        var satisfied = results.Count(result => result.Satisfied);
        if (satisfied == 0)
        {
            return PatchCoverageStatus.UnderApplied;
        }

        if (errors.Count > 0)
        {
            return PatchCoverageStatus.PatchCoverageFailed;
        }

        // Complete needs an essentially full score and an empty warning list. Any warning, such as
        // an untouched expected file, drops the result to Partial.
        if (score >= 0.99d && warnings.Count == 0)
        {
            return PatchCoverageStatus.Complete;
        }

        // Example: a score of 0.5 (one satisfied and one missing strict operation) gives Partial;
        // 0.333 falls through to UnderApplied.
        if (score >= 0.5d)
        {
            return PatchCoverageStatus.Partial;
        }

        return PatchCoverageStatus.UnderApplied;
    }

    /// <summary>
    /// Example: 100 original and 100 proposed lines with 85 added and 85 removed give 85 &gt;=
    /// (int)(100 * 0.8) = 80, so the patch counts as a full rewrite.
    /// </summary>
    private static bool IsLikelyFullRewrite(string originalContent, string proposedContent, int added, int removed)
    {
        var originalLines = SplitLines(originalContent).Length;
        var proposedLines = SplitLines(proposedContent).Length;
        if (originalLines == 0 || proposedLines == 0)
        {
            return false;
        }

        var changed = Math.Max(added, removed);
        var denominator = Math.Max(originalLines, proposedLines);
        // Files under 20 lines on both sides are never flagged, since a small edit there can
        // easily reach 80%.
        if (denominator < 20)
        {
            return false;
        }

        return changed >= (int)(denominator * 0.8);
    }

    /// <summary>
    /// Returns each line's text after the one-character prefix. Lines starting "+++" or "---" are
    /// skipped as headers, even when they are content lines.
    /// </summary>
    private static List<string> ExtractChangedLines(string diff, char prefix)
    {
        var results = new List<string>();
        var lines = diff.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var prefixString = prefix.ToString();

        foreach (var line in lines)
        {
            if (!line.StartsWith(prefixString, StringComparison.Ordinal))
            {
                continue;
            }

            // The header test is chosen by prefix, so collecting "+" lines skips only "+++" and
            // collecting "-" lines skips only "---".
            if (line.StartsWith(prefix == '+' ? "+++" : "---", StringComparison.Ordinal))
            {
                continue;
            }

            results.Add(line[1..]);
        }

        return results;
    }

    private static double ComputeWhitespaceOnlyRatio(string diff)
    {
        var changed = diff
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n')
            .Where(line => (line.StartsWith("+", StringComparison.Ordinal) || line.StartsWith("-", StringComparison.Ordinal))
                && !line.StartsWith("+++", StringComparison.Ordinal)
                && !line.StartsWith("---", StringComparison.Ordinal))
            .ToArray();

        // A diff with no changed lines reports a ratio of 0, which never triggers the whitespace
        // error.
        if (changed.Length == 0)
        {
            return 0d;
        }

        // A line counts as whitespace-only when nothing but whitespace follows its prefix.
        var whitespaceOnly = changed.Count(line => string.IsNullOrWhiteSpace(line[1..]));
        return whitespaceOnly / (double)changed.Length;
    }

    private static bool LooksLikeImportReorderNoise(string diff)
    {
        var added = ExtractChangedLines(diff, '+')
            .Where(line => line.TrimStart().StartsWith("using ", StringComparison.Ordinal) || line.TrimStart().StartsWith("import ", StringComparison.Ordinal))
            .Select(line => line.Trim())
            .ToArray();

        var removed = ExtractChangedLines(diff, '-')
            .Where(line => line.TrimStart().StartsWith("using ", StringComparison.Ordinal) || line.TrimStart().StartsWith("import ", StringComparison.Ordinal))
            .Select(line => line.Trim())
            .ToArray();

        // Both sides need at least one import line. An import that is only added or only removed
        // is not treated as reordering.
        if (added.Length == 0 || removed.Length == 0)
        {
            return false;
        }

        var addedSet = new HashSet<string>(added, StringComparer.Ordinal);
        var removedSet = new HashSet<string>(removed, StringComparer.Ordinal);
        // Compares distinct trimmed lines. Moving "using A;" and "using B;" around gives equal
        // sets, while also adding "using C;" does not.
        return addedSet.SetEquals(removedSet);
    }

    private static bool LooksLikeObjectInitializerExpansion(string before, string after)
    {
        // A purely textual test on the whole files. Example: both contain "new " and "{", and the
        // proposed file is 1,201 characters against 1,000 before, more than 1.2 times as long.
        return before.Contains("new ", StringComparison.Ordinal)
            && after.Contains("new ", StringComparison.Ordinal)
            && before.Contains("{", StringComparison.Ordinal)
            && after.Contains("{", StringComparison.Ordinal)
            && after.Length > before.Length * 1.2;
    }

    private static bool LooksLikeFormattingRewrite(string diff)
    {
        var added = ExtractChangedLines(diff, '+')
            .Select(line => line.Trim())
            .ToArray();
        var removed = ExtractChangedLines(diff, '-')
            .Select(line => line.Trim())
            .ToArray();

        if (added.Length == 0 || removed.Length == 0)
        {
            return false;
        }

        // Pairs the i-th added line with the i-th removed line. This suits hunks where each line
        // was reformatted in place.
        var count = Math.Min(added.Length, removed.Length);
        var sameWhenCompacted = 0;
        for (var i = 0; i < count; i++)
        {
            var left = Regex.Replace(added[i], @"\s+", string.Empty);
            var right = Regex.Replace(removed[i], @"\s+", string.Empty);
            if (string.Equals(left, right, StringComparison.Ordinal))
            {
                sameWhenCompacted++;
            }
        }

        // Needs at least two pairs, 80% of which are equal with all whitespace removed. Example:
        // "var x=1;" and "var x = 1;" compact to the same text.
        return count >= 2 && sameWhenCompacted / (double)count >= 0.8;
    }

    /// <summary>
    /// Only converts backslashes and trims. Case is handled by the comparers that use the result.
    /// </summary>
    private static string NormalizePath(string path)
        => (path ?? string.Empty).Replace('\\', '/').Trim();

    /// <summary>
    /// Operations that came from a predecessor's concrete evidence, and are therefore held to the
    /// strict satisfy-or-fail bar. <see cref="OperationPlanAuthority.FreeForm"/> steps are excluded
    /// from strict coverage: they are descriptions, not operations.
    /// </summary>
    private static bool IsStrictCoverageOperation(ChangePlanOperation operation)
        => operation.Authority is OperationPlanAuthority.PredecessorEvidence
            or OperationPlanAuthority.SourceBackfilled
            or OperationPlanAuthority.Unspecified;

    private static bool IsKeyword(string symbol)
    {
        // Only these nine words are kept out of the call-site symbols, so "Foo(" is recorded and
        // "if (" is not.
        return symbol is "if" or "for" or "while" or "switch" or "catch" or "return" or "new" or "typeof" or "nameof";
    }

    /// <summary>
    /// Splitting always gives at least one element, so an empty string yields one empty line.
    /// </summary>
    private static string[] SplitLines(string content)
        => (content ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
}
