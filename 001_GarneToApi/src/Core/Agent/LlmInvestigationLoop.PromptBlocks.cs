/*
 * Builds the text blocks that go into the investigation loop's LLM prompts: the scoped-file list,
 * the previous-build briefing, carried context from earlier sections, the investigation contract,
 * the repository snapshot, the plan, area coverage, area candidate files, a pass summary, and a
 * plain-text narration summary. Each builder is a static function of its inputs that returns a
 * string, and most return an empty string when there is nothing to report, so the result can be
 * appended as-is. ShouldProjectExistingSection is the shared filter for carried sections; it
 * decides both what the carried-context block shows and whether scoped files are listed at all.
 * ResolveCarriedContextBudgetChars, the only instance member here, turns the model's per-request
 * token limit into a character budget.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.RepositoryAwareness;
using GarneTo.Api.Core.Agent.Session;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Bounded investigation loop that uses the LLM to plan read-only exploration,
/// calls LLM tools or legacy fallback hints, and confirms whether the gathered
/// evidence is sufficient to build against.
/// </summary>
public sealed partial class LlmInvestigationLoop : ILlmInvestigationLoop, IContextProvider, IInvestigationReadDispatcher
{
    /// <summary>
    /// Lists the request's scoped files as JSON, capped at ToolCacheCapacity entries, but only when
    /// the prompt has something to anchor them to; otherwise the block is left out entirely.
    /// </summary>
    private static string BuildPromptScopedFiles(LlmInvestigationRequest request)
    {
        // Treats any word of two or more characters, a dot and a one-to-five-character suffix as a
        // filename, so an objective like "fix Program.cs" qualifies.
        var hasExplicitFilename = ContainsExplicitFilename(request.Objective);
        var hasContinuationContext = request.ExistingSections.Any(IsPromptScopedSection);
        var hasCarriedContext = request.ExistingSections.Any(ShouldProjectExistingSection);
        // All three signals must be absent to skip the list; any one of them is enough to include
        // it.
        if (!hasExplicitFilename && !hasContinuationContext && !hasCarriedContext)
        {
            return string.Empty;
        }

        return "Scoped files:\n" + JsonSerializer.Serialize(request.ScopedFiles.Take(ToolCacheCapacity).ToArray(), JsonOptions) + "\n";
    }

    /// <summary>
    /// Test seam: exposes <see cref="BuildPreviousBuildBlock"/> to unit tests.
    /// Not used by production code.
    /// </summary>
    internal static string BuildPreviousBuildBlockForTest(
        IReadOnlyList<CodeContextSection>? sections)
        => BuildPreviousBuildBlock(sections);

    /// <summary>
    /// Briefing on the last build in this workspace, taken from the first summary
    /// section among the carried sections. Empty when there is none.
    /// </summary>
    private static string BuildPreviousBuildBlock(
        IReadOnlyList<CodeContextSection>? sections)
    {
        // Only the first summary section is used; later summary sections among the carried ones
        // are ignored.
        var summarySection = sections?.FirstOrDefault(section =>
            ScaffoldRunHistory.IsSummarySection(section));
        // Covers both "no summary section" (null via the null-conditional) and a summary whose
        // content is blank.
        if (string.IsNullOrWhiteSpace(summarySection?.Content))
        {
            return string.Empty;
        }
        // The text is framed as the model's own earlier work and not as a file, so the model does
        // not try to open it as a path.
        return
            "\nWhat the last build in this workspace did (a briefing on YOUR OWN earlier work — not a file, and\n" +
            "nothing here is a path you can open or edit):\n" + summarySection.Content.Trim() + "\n";
    }

    /// <summary>
    /// Test seam: exercises <see cref="BuildExistingContextBlock"/> with default focus
    /// paths and budget. Not used by production code.
    /// </summary>
    internal static string BuildExistingContextBlockForTest(
        IReadOnlyList<CodeContextSection> sections,
        IReadOnlyCollection<string>? focusPaths = null,
        int? totalBudgetChars = null)
        => BuildExistingContextBlock(sections, focusPaths ?? Array.Empty<string>(), totalBudgetChars ?? MaxExistingSectionChars);

    /// <summary>
    /// Character budget for carried context: a fixed share of the per-request token
    /// budget, converted to characters and clamped to [60,000; 400,000].
    /// </summary>
    private int ResolveCarriedContextBudgetChars()
    {
        // The share is applied in floating point and then truncated to a whole token count in a
        // long, so the later multiplication by CharsPerToken cannot overflow int before the clamp.
        var promptBudgetTokens = _modelTokenLimits.GetPerRequestBudgetTokens(null);

        // ~4 chars per token.
        var carriedTokens = (long)(promptBudgetTokens * CarriedContextBudgetShare);

        // Clamping happens on the long value, so the cast to int is only ever applied to a number
        // inside the min/max range.
        return (int)Math.Clamp(carriedTokens * CharsPerToken, MinCarriedContextChars, MaxCarriedContextChars);
    }

    /// <summary>
    /// Test seam: exercises <see cref="BuildExistingContextBlock"/> with explicit focus
    /// paths and budget. Not used by production code.
    /// </summary>
    internal static string BuildExistingContextBlockForTest(
        IReadOnlyList<CodeContextSection> sections,
        IReadOnlyCollection<string>? focusPaths,
        int totalBudgetChars)
        => BuildExistingContextBlock(sections, focusPaths, totalBudgetChars);

    /// <summary>
    /// Carried context for an investigation prompt: up to twelve projected sections,
    /// focus paths first and then by priority. Each section gets at most 24,000
    /// characters of the remaining budget; larger ones are shown as an outline, and
    /// sections that do not fit are only listed by path.
    /// </summary>
    private static string BuildExistingContextBlock(
        IReadOnlyList<CodeContextSection> sections,
        IReadOnlyCollection<string>? focusPaths,
        int totalBudgetChars)
    {
        // A null list is treated the same as an empty one, and no header is emitted.
        if (sections is null || sections.Count == 0)
        {
            return string.Empty;
        }

        // Focus paths are normalized and compared case-insensitively, so "Src/App.cs" and
        // "src/app.cs" count as the same focus entry.
        var focus = new HashSet<string>(
            (focusPaths ?? Array.Empty<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(NormalizePath),
            StringComparer.OrdinalIgnoreCase);
        // The sort key is focus membership first (1 or 0), then GetExistingSectionPriority. LINQ
        // ordering is stable, so ties keep their input order before the Take cap applies.
        var projected = sections
            .Where(ShouldProjectExistingSection)
            .OrderByDescending(section => focus.Contains(NormalizePath(section.Path ?? string.Empty)) ? 1 : 0)
            .ThenByDescending(GetExistingSectionPriority)
            .Take(MaxPromptExistingSections)
            .ToArray();
        // Every section may be filtered out, for example when none has a path; then the block
        // disappears instead of printing an empty header.
        if (projected.Length == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        sb.AppendLine("\nALREADY GATHERED IN THIS CONVERSATION — READ THIS BEFORE ANY TOOL CALL.");
        sb.AppendLine("These files are in hand; their text is below. Your FIRST step is to work out what this already answers, and your first message must say what you are taking from it. Call a tool only for what it genuinely does not answer. Re-reading a file listed here spends a call to learn something you were already told, and saying you lack context that appears below is simply wrong — it is here.");
        sb.AppendLine("This is YOUR earlier work in this same conversation, not the user's. Refer to it in your own voice — \"I found\", \"I already read\" — never as something the user established or settled.");

        // The budget is spent in projected order, so focus and high-priority sections get their
        // text in first and later ones are more likely to be demoted to path-only.
        var remaining = totalBudgetChars;
        var listedOnly = new List<string>();
        foreach (var section in projected)
        {
            var header = "  [" + (section.Purpose ?? "context") + "] " + section.Path;
            if (section.StartLine.HasValue)
            {
                header += $" (lines {section.StartLine}-{section.EndLine.GetValueOrDefault()})";
            }

            // Example: with 10,000 characters left and a per-section cap above that, a
            // 4,000-character section is shown whole and remaining drops to 6,000. Once remaining
            // reaches zero or below, every later section is only listed.
            var sectionBudget = Math.Min(remaining, MaxCharsPerExistingSection);
            if (string.IsNullOrWhiteSpace(section.Content) || sectionBudget <= 0)
            {
                // Sections with blank content never consume budget; they are only named in the
                // "Also already gathered" line.
                listedOnly.Add(section.Path ?? string.Empty);
            }
            else
            {
                sb.AppendLine(header);
                var body = section.Content.Length <= sectionBudget
                    ? section.Content
                    : BuildFileOutline(section.Content, sectionBudget);
                // Only the first line of the body is indented by the two spaces; continuation
                // lines of multi-line content keep their own indentation.
                sb.AppendLine($"  ```\n  {body}\n  ```");
                // The cost charged is the body actually emitted (full text or outline), not the
                // section's original length.
                remaining -= body.Length;
            }
        }

        if (listedOnly.Count > 0)
        {
            // Empty paths collected above are dropped here, so a section whose Path was null never
            // shows up as a blank entry.
            sb.AppendLine("  Also already gathered (text not repeated here — reading one returns instantly from context): "
                + string.Join(", ", listedOnly.Where(path => !string.IsNullOrWhiteSpace(path))));
        }

        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// Outline of a file too large to carry whole: its declaration lines with their
    /// line numbers, each cut to a fixed width, until the budget is reached.
    /// </summary>
    internal static string BuildFileOutline(string content, int budget)
    {
        // CRLF is normalized first so a trailing '\r' does not end up in each line or in the line
        // count.
        var lines = content.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var outline = new StringBuilder();
        // The header counts toward the budget, so a very small budget may leave room for no
        // declaration lines at all.
        outline
            .Append("[outline — this file is too large to carry whole; ")
            .Append(lines.Length.ToString("N0", System.Globalization.CultureInfo.InvariantCulture))
            .Append(" lines. Read a WINDOW of it (read_file with offset/limit) if you need the text.]\n");

        var shown = 0;
        // The budget is checked before each line is appended, so the last line added can push the
        // outline past the budget by up to one line.
        for (var i = 0; i < lines.Length && outline.Length < budget; i++)
        {
            var line = lines[i].TrimEnd();
            // Blank lines and non-declarations are skipped, but the index keeps advancing, so the
            // reported numbers still match the file's real 1-based line numbers.
            if (line.Length == 0 || !IsDeclarationLine(line)) continue;

            // Long declarations are cut to SummarizedLineChars and marked with an ellipsis so one
            // line cannot eat the budget.
            var note = line.Length > SummarizedLineChars
                ? line[..SummarizedLineChars] + "…"
                : line;

            outline
                .Append("  line ")
                .Append(i + 1)
                .Append(": ")
                .Append(note)
                .Append('\n');
            shown++;
        }

        // This also fires when the budget was used up by the header before any declaration was
        // found.
        if (shown == 0)
        {
            outline.Append("  (no declarations recognised — read a window to see the text)\n");
        }

        return outline.ToString();
    }

    private static bool IsDeclarationLine(string line)
    {
        var trimmed = line.TrimStart();
        // A line counts if it starts with a listed prefix, or with an access or modifier keyword
        // followed by whitespace, or if it looks like a bare name with a parenthesized argument
        // list and an optional opening brace. The regex has a 50 ms timeout, after which IsMatch
        // throws instead of returning.
        return DeclarationPrefixes.Any(prefix => trimmed.StartsWith(prefix, StringComparison.Ordinal))
            || Regex.IsMatch(trimmed, @"^(public|private|protected|internal|static|async)\s|^[A-Za-z_][A-Za-z0-9_]*\s*\([^)]*\)\s*\{?$",
                RegexOptions.None, TimeSpan.FromMilliseconds(50));
    }

    /// <summary>
    /// Whether a carried section belongs in an investigation prompt: checkpoint
    /// evidence, carried-context purposes, the current file, artifact context and
    /// investigation summaries. Sections without a path never do.
    /// </summary>
    private static bool ShouldProjectExistingSection(CodeContextSection section)
    {
        // A path is required because carried sections are addressed by path in the prompt and in
        // focus matching.
        if (section is null || string.IsNullOrWhiteSpace(section.Path))
        {
            return false;
        }

        // Checkpoint evidence is accepted by its Source whatever its Purpose is; the Purpose
        // checks below only apply to other sources.
        if (string.Equals(section.Source, CheckpointEvidenceSource, StringComparison.Ordinal))
        {
            return true;
        }

        // Array.IndexOf copes with a null Purpose, which simply is not found and falls through to
        // the pattern match.
        if (Array.IndexOf(CarriedContextPurposes.All, section.Purpose) >= 0)
        {
            return true;
        }

        return section.Purpose is
            "current_file" or
            "artifact_context" or
            "investigation_summary";
    }

    /// <summary>Test seam for <see cref="ShouldProjectExistingSection"/>.</summary>
    internal static bool ShouldProjectExistingSectionForTest(CodeContextSection section) =>
        ShouldProjectExistingSection(section);

    /// <summary>
    /// Only a "current_file" section counts as continuation context for BuildPromptScopedFiles.
    /// </summary>
    private static bool IsPromptScopedSection(CodeContextSection section) =>
        section?.Purpose == "current_file";

    /// <summary>
    /// Higher values sort first in BuildExistingContextBlock. Any purpose not named here, including
    /// other carried-context purposes and checkpoint evidence, ranks 0 and falls behind these.
    /// </summary>
    private static int GetExistingSectionPriority(CodeContextSection? section) => section?.Purpose switch
    {
        "current_file" => 100,
        "artifact_context" => 80,
        "session_continuation_artifact" => 75,
        "llm_investigation_read_file" => 70,
        "investigation_summary" => 60,
        _ => 0
    };

    private static string BuildInvestigationContractBlock(InvestigationContract contract)
    {
        // No block is produced for the empty contract or for one with no depth, so the prompt
        // carries no contract text at all.
        if (contract == InvestigationContract.Empty || contract.Depth == InvestigationDepth.None)
        {
            return string.Empty;
        }

        var requiredAreas = contract.RequiredEvidenceAreas.Count == 0
            ? "none"
            : string.Join(", ", contract.RequiredEvidenceAreas);
        // A contract is substantive if it asks for more than one file, any coverage areas, named
        // evidence areas or representative coverage. For example, MinFilesVisited 1 with no areas
        // and no representative coverage gets the short form.
        var isSubstantive = contract.MinFilesVisited > 1
            || contract.MinCoverageAreas > 0
            || contract.RequiredEvidenceAreas.Count > 0
            || contract.RequireRepresentativeCoverage;

        if (!isSubstantive)
        {
            // The short form states depth and pass limit only, and tells the model that proving
            // the cause ends the task regardless of how many files were opened.
            return $"""
                Task classified as: {contract.Intent}

                Investigation contract:
                - depth: {contract.Depth}
                - maximum passes: {contract.MaxPasses}
                - it is done when the cause is proven; how many files were opened does not matter

                """;
        }

        // Confidence is printed with two decimals, so 0.7 appears as "0.70". The trailing blank
        // line inside the raw literal leaves the block ending in a newline.
        return $"""
            Task classified as: {contract.Intent}

            Required investigation contract:
            - depth: {contract.Depth}
            - minimum files visited: {contract.MinFilesVisited}
            - minimum coverage areas: {contract.MinCoverageAreas}
            - maximum passes: {contract.MaxPasses}
            - minimum confidence: {contract.MinimumConfidence:0.00}
            - representative coverage required: {contract.RequireRepresentativeCoverage}
            - required areas: {requiredAreas}
            - early termination invalid before contract is satisfied

            """;
    }

    private static string BuildRepositoryInvestigationSnapshotBlock(RepositoryInvestigationSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Repository investigation snapshot:");
        sb.AppendLine($"- areas: {snapshot.Areas.Count}");
        sb.AppendLine($"- entry points: {snapshot.EntryPoints.Count}");
        sb.AppendLine($"- projects: {snapshot.Projects.Count}");

        // Only the first five entry points are named; with eight, the list ends with "... (+3
        // more)". The counts above always report the full totals.
        if (snapshot.EntryPoints.Count > 0)
        {
            sb.AppendLine("Entry points:");
            foreach (var entry in snapshot.EntryPoints.Take(5))
            {
                sb.AppendLine($"  - {entry.EntryPointType}: {entry.FilePath}");
            }
            if (snapshot.EntryPoints.Count > 5)
            {
                sb.AppendLine($"  ... (+{snapshot.EntryPoints.Count - 5} more)");
            }
        }

        // Every area is listed with no cap, each with the number of candidate files it holds.
        sb.AppendLine("Architecture areas:");
        foreach (var area in snapshot.Areas)
        {
            var fileCount = area.CandidateFiles.Count;
            sb.AppendLine($"  - {area.AreaKey}: {area.DisplayName} ({fileCount} files)");
        }

        sb.AppendLine();
        return sb.ToString();
    }

    private static string BuildInvestigationPlanBlock(InvestigationPlanState plan)
    {
        var sb = new StringBuilder();
        // The header is always written, even when the plan has no areas and no summary.
        sb.AppendLine("Architecture investigation plan:");

        if (plan.RequiredAreas.Count > 0)
        {
            sb.AppendLine("Required areas:");
            foreach (var area in plan.RequiredAreas)
            {
                sb.AppendLine($"  - {area}");
            }
        }

        if (plan.SelectedAreas.Count > 0)
        {
            // Except is a set difference, so areas that are both selected and required appear only
            // under "Required", and duplicates are collapsed.
            var optionalAreas = plan.SelectedAreas.Except(plan.RequiredAreas).ToArray();
            if (optionalAreas.Length > 0)
            {
                sb.AppendLine("Optional areas:");
                foreach (var area in optionalAreas)
                {
                    sb.AppendLine($"  - {area}");
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(plan.PlanSummary))
        {
            sb.AppendLine($"Plan summary: {plan.PlanSummary}");
        }

        sb.AppendLine();
        return sb.ToString();
    }

    private static string BuildArchitectureCoverageBlock(InvestigationAreaCoverageSnapshot coverage, InvestigationPlanState plan)
    {
        // With no coverage entries the whole block, including the confidence line, is omitted.
        if (coverage.Areas.Count == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        sb.AppendLine("Architecture area coverage:");

        // Areas are grouped by status in a fixed order (covered, in progress, partial, unstarted,
        // deferred), and empty groups are skipped. An area whose status is none of these five is
        // not listed anywhere.
        var coveredAreas = coverage.Areas.Where(a => a.Status == InvestigationAreaCoverageStatus.Covered).ToArray();
        var inProgressAreas = coverage.Areas.Where(a => a.Status == InvestigationAreaCoverageStatus.InProgress).ToArray();
        var partialAreas = coverage.Areas.Where(a => a.Status == InvestigationAreaCoverageStatus.Partial).ToArray();
        var unstartedAreas = coverage.Areas.Where(a => a.Status == InvestigationAreaCoverageStatus.Unstarted).ToArray();
        var deferredAreas = coverage.Areas.Where(a => a.Status == InvestigationAreaCoverageStatus.Deferred).ToArray();

        if (coveredAreas.Length > 0)
        {
            sb.AppendLine($"Covered ({coveredAreas.Length}): {string.Join(", ", coveredAreas.Select(a => a.AreaKey))}");
        }

        if (inProgressAreas.Length > 0)
        {
            sb.AppendLine($"In progress ({inProgressAreas.Length}): {string.Join(", ", inProgressAreas.Select(a => a.AreaKey))}");
        }

        if (partialAreas.Length > 0)
        {
            sb.AppendLine($"Partial ({partialAreas.Length}): {string.Join(", ", partialAreas.Select(a => a.AreaKey))}");
        }

        if (unstartedAreas.Length > 0)
        {
            sb.AppendLine($"Unstarted ({unstartedAreas.Length}): {string.Join(", ", unstartedAreas.Select(a => a.AreaKey))}");
        }

        if (deferredAreas.Length > 0)
        {
            sb.AppendLine($"Deferred ({deferredAreas.Length}): {string.Join(", ", deferredAreas.Select(a => a.AreaKey))}");
        }

        // "P1" prints a percentage with one decimal place using the current culture, so 0.8345
        // renders roughly as "83.5 %".
        sb.AppendLine($"Overall confidence: {coverage.OverallConfidence:P1}");
        sb.AppendLine();

        return sb.ToString();
    }

    private static string BuildAreaScopedCandidateFilesBlock(
        InvestigationPlanState plan,
        InvestigationAreaCoverageSnapshot coverage,
        RepositoryInvestigationSnapshot snapshot,
        string? currentTargetArea)
    {
        var targetArea = currentTargetArea;

        // With no explicit target, the block falls back to the plan's first unstarted area; if
        // there is none, nothing is shown.
        if (string.IsNullOrWhiteSpace(targetArea))
        {
            var nextArea = plan.UnstartedAreas.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(nextArea))
            {
                return string.Empty;
            }
            targetArea = nextArea;
        }

        // The area key match is an exact, case-sensitive string comparison, and an unknown key
        // yields an empty block.
        var areaSummary = snapshot.Areas.FirstOrDefault(a => a.AreaKey == targetArea);
        if (areaSummary == null)
        {
            return string.Empty;
        }

        // At most eight candidate files are shown, in the order the snapshot lists them.
        var candidateFiles = areaSummary.CandidateFiles.Take(8).ToArray();
        if (candidateFiles.Length == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        sb.AppendLine($"Candidate files for area '{targetArea}':");
        foreach (var file in candidateFiles)
        {
            sb.AppendLine($"  - {file}");
        }
        sb.AppendLine();

        return sb.ToString();
    }

    private static string BuildPassSummary(
        string objective,
        IReadOnlyList<InvestigationEvidence> evidence,
        IReadOnlySet<string> files,
        IReadOnlySet<string> visitedPaths,
        int fileReadCount,
        int terminalExecutionCount,
        InvestigationMode mode)
    {
        var sb = new StringBuilder();
        sb.AppendLine("[PASS SUMMARY - Tool call limit reached]");
        sb.AppendLine($"Objective: {objective}");
        sb.AppendLine($"Mode: {mode}");
        sb.AppendLine($"Files read: {fileReadCount}");
        sb.AppendLine($"Terminal executions: {terminalExecutionCount}");
        sb.AppendLine($"Files discovered: {files.Count}");
        sb.AppendLine($"Paths visited: {visitedPaths.Count}");
        sb.AppendLine($"Evidence gathered: {evidence.Count}");

        if (evidence.Count > 0)
        {
            sb.AppendLine("Key findings:");
            // Up to five findings are shown, each cut to 200 characters plus "..." and tagged with
            // its confidence as a whole percentage.
            foreach (var item in evidence.Take(5))
            {
                var finding = item.Finding.Length > 200
                    ? item.Finding.Substring(0, 200) + "..."
                    : item.Finding;
                sb.AppendLine($"  - [{item.Confidence:P0}] {item.File}: {finding}");
            }

            if (evidence.Count > 5)
            {
                sb.AppendLine($"  ... (+{evidence.Count - 5} more findings)");
            }
        }

        if (files.Count > 0)
        {
            sb.AppendLine("Files referenced:");
            // Up to ten files are named, taken in the set's enumeration order, followed by a count
            // of the rest.
            foreach (var file in files.Take(10))
            {
                sb.AppendLine($"  - {file}");
            }

            if (files.Count > 10)
            {
                sb.AppendLine($"  ... (+{files.Count - 10} more files)");
            }
        }

        sb.AppendLine("[END PASS SUMMARY]");
        return sb.ToString();
    }

    private static bool ContainsExplicitFilename(string objective)
    {
        if (string.IsNullOrWhiteSpace(objective))
        {
            return false;
        }

        // Besides the two-character stem, the suffix is limited to five word characters, so
        // "Program.cs" and "notes.md" match.
        return Regex.IsMatch(objective, @"\b\w{2,}\.\w{1,5}\b", RegexOptions.IgnoreCase);
    }

    private static string SummarizeForNarration(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return string.Empty;
        }

        var text = content;
        // Fenced blocks are removed first; otherwise the inline-code rule below would pair up the
        // fence backticks and leave code text behind.
        text = Regex.Replace(text, @"```[\s\S]*?```", string.Empty);
        text = Regex.Replace(text, @"`([^`]+)`", "$1");
        // Bold markers are stripped before single-asterisk italics, so "**x**" is not
        // half-consumed by the italic rule. The same order holds for double and single
        // underscores.
        text = Regex.Replace(text, @"\*\*([^*]+)\*\*", "$1");
        text = Regex.Replace(text, @"\*([^*]+)\*", "$1");
        text = Regex.Replace(text, @"__([^_]+)__", "$1");
        text = Regex.Replace(text, @"_([^_]+)_", "$1");
        text = Regex.Replace(text, @"^#{1,6}\s+", string.Empty, RegexOptions.Multiline);
        text = Regex.Replace(text, @"^\s*[-*+]\s+", string.Empty, RegexOptions.Multiline);
        text = Regex.Replace(text, @"^\s*\d+\.\s+", string.Empty, RegexOptions.Multiline);
        text = Regex.Replace(text, @"^[-*_]{3,}\s*$", string.Empty, RegexOptions.Multiline);
        // Markdown links keep only their visible text, so "[guide](url)" becomes "guide".
        text = Regex.Replace(text, @"\[([^\]]+)\]\([^)]+\)", "$1");
        // Whitespace runs, newlines included, collapse to single spaces, so the result is one
        // line.
        text = Regex.Replace(text, @"\s+", " ").Trim();

        if (text.Length <= 200)
        {
            return text;
        }

        // Longer text is cut at 200 characters. The preferred cut is after the last ". " in that
        // slice, if it lies beyond ToolCacheCapacity characters; breakPos + 1 keeps the period.
        var slice = text.Substring(0, 200);
        var sentenceBreak = slice.LastIndexOf(". ");
        var newlineBreak = slice.LastIndexOf('\n');
        var breakPos = Math.Max(sentenceBreak, newlineBreak);

        if (breakPos > ToolCacheCapacity)
        {
            return slice.Substring(0, breakPos + 1).TrimEnd();
        }

        // Failing a usable sentence break, the text is cut at the last space past the same
        // threshold and "..." is added; otherwise the raw 200-character slice gets the ellipsis.
        var wordBreak = slice.LastIndexOf(' ');
        if (wordBreak > ToolCacheCapacity)
        {
            return slice.Substring(0, wordBreak).TrimEnd() + "...";
        }

        return slice.TrimEnd() + "...";
    }
}
