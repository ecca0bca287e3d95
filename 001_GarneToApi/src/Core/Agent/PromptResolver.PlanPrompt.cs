/*
 * Assembles the planner prompt as newline-joined text: a fixed header, the sanitized user request,
 * then optional context sections, diagnostics and IDE action context, and a fixed list of planning
 * instructions. BuildPlanPrompt drives the process, and each Build*Block helper turns one input
 * into a text block. A helper either returns "(None provided)", which still appears under its
 * heading, or an empty string, which makes the caller drop the whole section. PlannerContext flags
 * decide whether the repository file list and the dependency metadata sections appear. Size caps
 * come from class-level limits such as ModifyDiagnosticsMaxItems, PlannerContextMaxSections and
 * the per-section character limits.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed partial class PromptResolver : IPromptResolver
{
    /// <summary>
    /// Throws InvalidOperationException when the sanitized input is blank, so callers must supply
    /// intent.OriginalInput with real content.
    /// </summary>
    private static string BuildPlanPrompt(AgentIntent intent, CanonicalRequestEnvelope canonicalEnvelope, PlannerContext plannerContext)
    {
        // Sanitizing happens before the blank check, so input that sanitizes to nothing is
        // rejected rather than sent as an empty request.
        var userInput = SanitizePlannerInput(intent.OriginalInput);
        if (string.IsNullOrWhiteSpace(userInput))
        {
            throw new InvalidOperationException("Planner original input is required.");
        }

        // Backslashes become slashes before case-insensitive de-duplication, so "src\App.js" and
        // "SRC/app.js" collapse to the first one seen, "src/App.js".
        var availableFiles = canonicalEnvelope.Scope.ResolvedFiles
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Replace('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The intent's required paths are used only when the scope resolved no usable file, and
        // they get the same normalization.
        if (availableFiles.Length == 0)
        {
            availableFiles = PlanningTargetResolver.GetRequiredPaths(intent)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => path.Replace('\\', '/'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        // The placeholder is shown only when both sources are empty; otherwise each path becomes a
        // "* path" bullet line.
        var availableFilesText = availableFiles.Length == 0
            ? "(None provided)"
            : string.Join("\n", availableFiles.Select(path => $"* {path}"));

        // The scope's impact set takes precedence over the intent's, and both are ignored when
        // dependency metadata is switched off.
        var dependencyImpact = plannerContext.IncludeDependencyImpactMetadata
            ? canonicalEnvelope.Scope.DependencyImpact ?? intent.DependencyImpact
            : null;
        var dependencyImpactBlock = BuildDependencyImpactBlock(dependencyImpact);
        // Impact analysis follows the same switch, so neither metadata block carries data unless
        // the planner context asks for it.
        var impactAnalysisBlock = BuildImpactAnalysisBlock(plannerContext.IncludeDependencyImpactMetadata ? intent.ImpactAnalysis : null);
        var plannerContextBlock = BuildPlannerContextBlock(intent.RelevantSections);
        var disabledFeatureFlagsBlock = BuildDisabledFeatureFlagsBlock(intent.RelevantSections);
        var potentialStaleInputsBlock = BuildPotentialStaleInputsBlock(intent.RelevantSections);
        // Diagnostics are rendered from a cloned intent that carries the scope's diagnostics, the
        // normalized file list and the active file, falling back to the intent's target path when
        // there is no active file.
        var workspaceDiagnosticsBlock = BuildWorkspaceDiagnosticsBlock(
            CloneIntent(intent, canonicalEnvelope.Scope.Diagnostics, availableFiles, canonicalEnvelope.Scope.ActiveFile ?? intent.TargetPath, null));
        var ideActionBlock = BuildIdeActionBlock(intent.IdeAction);

        // The "PromptType: PlannerPrompt" header and the user input always come first, before any
        // optional section.
        var lines = new List<string>
        {
            "PromptType: PlannerPrompt",
            string.Empty,
            "User input:",
            userInput
        };
        // Once enabled, the file section is added even when its text is only "(None provided)".
        if (plannerContext.IncludeRepositoryFiles)
        {
            lines.AddRange([
                string.Empty,
                "Available files:",
                availableFilesText]);
        }

        // Both metadata headings are added together, each with its placeholder when no data is
        // present.
        if (plannerContext.IncludeDependencyImpactMetadata)
        {
            lines.AddRange([
                string.Empty,
                "Dependency impact set:",
                dependencyImpactBlock,
                string.Empty,
                "Impact analysis metadata:",
                impactAnalysisBlock]);
        }

        // Snippets, disabled flags and stale inputs are optional sections that appear only when
        // their builder returns non-blank text.
        if (!string.IsNullOrWhiteSpace(plannerContextBlock))
        {
            lines.AddRange([
                string.Empty,
                "Workspace context snippets:",
                plannerContextBlock]);
        }

        if (!string.IsNullOrWhiteSpace(disabledFeatureFlagsBlock))
        {
            lines.AddRange([
                string.Empty,
                "Verified disabled feature controls parsed directly from the full current source (authoritative even when bounded snippets omit the line):",
                disabledFeatureFlagsBlock
            ]);
        }

        if (!string.IsNullOrWhiteSpace(potentialStaleInputsBlock))
        {
            lines.AddRange([
                string.Empty,
                "Potential stale calculation inputs parsed from exact event-handler source. If the calculator consumes an older value while the fresh local is stored immediately afterward, plan that localized argument substitution first; do not add an effect or modify another handler:",
                potentialStaleInputsBlock
            ]);
        }

        // Diagnostics and IDE action context always appear, and the fixed instruction list starts
        // here.
        lines.AddRange([
            string.Empty,
            "Workspace diagnostics:",
            workspaceDiagnosticsBlock,
            string.Empty,
            "IDE action context:",
            ideActionBlock,
            string.Empty,
            "Planning instructions:",
            "- Break the request into minimal file-level steps.",
            "- Each step must target exactly one file.",
            "- Use modify for existing files and generate for new files."
        ]);

        // These rules mention primaryFiles, dependentFiles and recommendedFiles, so they are
        // emitted only when the matching metadata sections are present.
        if (plannerContext.IncludeDependencyImpactMetadata)
        {
            lines.Add("- If a dependency impact set is provided, include all primaryFiles.");
            lines.Add("- Include dependency dependentFiles only when impact analysis indicates contract/signature/public API risk (medium/high).");
            lines.Add("- If impact analysis metadata is provided, include recommendedFiles in the plan and prioritize high-risk usage files.");
        }

        lines.AddRange([
            "- If workspace diagnostics are provided, prioritize files with error diagnostics first and include fixes for those files early.",
            "- When workspace diagnostics already identify impacted files, avoid redundant file discovery expansion.",
            "- Group the steps into FEATURES. Give every step a \"feature\": the user-meaningful capability it builds (\"Power operator\", \"Cosine\"), identical for every step of that capability. Order the features the way you would actually build them. A feature is something the user could try; it is never a layer or a file name.",
            "- Give every step a \"narration\": one short line, in plain words, saying what you are doing to THEIR code while that step is applied — \"adding the keypad button\", \"wiring the handler\".",
            "- Order the steps INSIDE a feature so that the project still builds after every one of them. Introduce a thing before anything refers to it: the function before the button that calls it, the export before the import, the field before the code that reads it. The step that makes the feature reachable is the LAST one. A step that adds a call to something not yet written leaves the app broken between chunks, which is the opposite of what small steps are for.",
            "- Return only one JSON object with a top-level steps array.",
            "- Each step must include a concise plan string for UI display.",
            "- Each step must include \"feature\" and \"narration\" (see the grouping rules below), and a prompt object with exact targetPath, action, instruction, scope, context, and allowedFiles.",
            "- The prompt object must be execution-ready and precise enough that the executor does not need to infer file or scope.",
            "- Prefer the smallest existing extension point that satisfies the request. If workspace evidence shows an existing feature flag, prop, option, hook, or component capability, enable or configure it instead of adding duplicate state, UI, or infrastructure.",
            "- When an existing capability already satisfies part of the request, state that fact in prompt.context and limit prompt.instruction to the remaining delta.",
            "- For a broad request inside one explicit existing file, prefer multiple narrow method-level or block-level modify steps over one broad entire-file modify step whenever possible.",
            "- Do not propose new parameters, injected dependencies, dependency wiring, or call-site/signature changes unless the user explicitly requested that broader change.",
            "- If the requested outcome would require broader signature or dependency changes that were not requested, keep the plan scoped to members that already support the needed symbols instead of silently broadening the change.",
            "- When a method does not have a logger object in scope, use the language's standard console output (e.g. Console.WriteLine, console.log, print, echo, System.out.println) as a lightweight fallback instead of adding new parameters or changing the method signature.",
            "- Use the workspace context snippets as factual source of truth for method names, signatures, and existing tests.",
            "- Any code inside an instruction or context must be COPIED VERBATIM from the provided workspace context. Never compose, reformat, or illustrate code that you have not read there.",
            "- Do not describe existing style or conventions with an example ('e.g. ...', 'like ...', 'matching ...') unless you are quoting the exact text you were shown. Say what to do and name the place; the executor has the file and will match its surroundings.",
            "- Do not return edits, diffs, commands, or modify payloads inside the planner response."]);

        // Every entry, including multi-line blocks, is separated by a single newline, and the
        // empty-string entries act as blank separator lines.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Scans every line of each non-empty section for an assignment of the form name={false}. For
    /// example, the line "&lt;Editor showToolbar={false} /&gt;" in src/App.jsx yields "*
    /// src/App.jsx: &lt;Editor showToolbar={false} /&gt; (verified flag: showToolbar={false})". The
    /// regex runs on the raw line, while the trimmed line is shown after passing through Trim with
    /// a 320 limit. Results are de-duplicated case-insensitively on the full formatted text, then
    /// capped at ModifyDiagnosticsMaxItems.
    /// </summary>
    private static string BuildDisabledFeatureFlagsBlock(IReadOnlyList<CodeContextSection> sections)
    {
        var flags = sections
            .Where(section => !string.IsNullOrWhiteSpace(section.Content))
            .SelectMany(section => section.Content
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => new { Line = line.Trim(), Match = Regex.Match(line, @"\b(?<name>[A-Za-z_$][A-Za-z0-9_$]*)\s*=\s*\{\s*false\s*\}", RegexOptions.CultureInvariant) })
                .Where(candidate => candidate.Match.Success)
                .Select(candidate => $"* {(section.Path ?? "<current-file>").Replace('\\', '/')}: {Trim(candidate.Line, 320, false)} (verified flag: {candidate.Match.Groups["name"].Value}={{false}})"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(ModifyDiagnosticsMaxItems)
            .ToArray();
        // An empty string, not a placeholder, signals the caller to leave out the heading.
        return flags.Length == 0 ? string.Empty : string.Join("\n", flags);
    }

    /// <summary>
    /// Heuristic for handlers where a freshly computed local might not be fed to a
    /// calculate/compute call. For example, the lines "const total = a + b;",
    /// "setResult(calculateTax(subtotal));" and "setTotal(total);" qualify, because the window has
    /// a calculate call and "total" appears twice. At most eight candidates are collected, in
    /// section order.
    /// </summary>
    private static string BuildPotentialStaleInputsBlock(IReadOnlyList<CodeContextSection> sections)
    {
        var candidates = new List<string>();
        foreach (var section in sections.Where(section => !string.IsNullOrWhiteSpace(section.Content)))
        {
            // Splitting on both CR and LF with empty entries removed drops blank lines, so the
            // window below counts only non-empty lines.
            var lines = section.Content!.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            for (var index = 0; index < lines.Length; index++)
            {
                // Only const declarations start a window, and the captured identifier may contain
                // $.
                var fresh = Regex.Match(lines[index], @"\bconst\s+(?<fresh>[A-Za-z_$][A-Za-z0-9_$]*)\s*=", RegexOptions.CultureInvariant);
                if (!fresh.Success)
                {
                    continue;
                }

                var freshName = fresh.Groups["fresh"].Value;
                // The end index is exclusive, so the window holds the declaration plus up to six
                // following lines and is clamped at the end of the section.
                var end = Math.Min(lines.Length, index + 7);
                var window = string.Join("\n", lines[index..end]);
                // The calculate/compute name match is case-insensitive. The fresh name must occur
                // at least twice as a whole word, and because the declaration itself counts once,
                // at least one later use is required.
                if (!Regex.IsMatch(window, @"\b(?:calculate|compute)[A-Za-z0-9_$]*\s*\(", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                    || Regex.Matches(window, @"\b" + Regex.Escape(freshName) + @"\b", RegexOptions.CultureInvariant).Count < 2)
                {
                    continue;
                }

                // Each candidate is the path (or "<current-file>") on its own line, followed by
                // the window passed through Trim with a 1000 limit.
                candidates.Add("* " + (section.Path ?? "<current-file>").Replace('\\', '/') + ":\n" + Trim(window, 1000, true));
                // Returns as soon as the eighth candidate is added, skipping any remaining lines
                // and sections.
                if (candidates.Count == 8)
                {
                    return string.Join("\n", candidates);
                }
            }
        }

        return candidates.Count == 0 ? string.Empty : string.Join("\n", candidates);
    }

    /// <summary>
    /// Returns null unless both ActionId and Source are non-blank. Optional fields are added only
    /// when present, so the serialized JSON omits those keys rather than writing nulls.
    /// </summary>
    private static Dictionary<string, object>? BuildIdeActionPayload(AgentIdeActionContext? ideAction)
    {
        if (ideAction is null || string.IsNullOrWhiteSpace(ideAction.ActionId) || string.IsNullOrWhiteSpace(ideAction.Source))
        {
            return null;
        }

        var payload = new Dictionary<string, object>
        {
            ["actionId"] = ideAction.ActionId,
            ["source"] = ideAction.Source
        };

        if (!string.IsNullOrWhiteSpace(ideAction.Title))
        {
            payload["title"] = ideAction.Title;
        }

        if (!string.IsNullOrWhiteSpace(ideAction.TargetPath))
        {
            payload["targetPath"] = ideAction.TargetPath;
        }

        if (ideAction.Selection is not null)
        {
            // Selection coordinates are always copied, and the content is null when blank or
            // otherwise passed through Trim with a 400 limit.
            payload["selection"] = new Dictionary<string, object?>
            {
                ["startLine"] = ideAction.Selection.StartLine,
                ["startColumn"] = ideAction.Selection.StartColumn,
                ["endLine"] = ideAction.Selection.EndLine,
                ["endColumn"] = ideAction.Selection.EndColumn,
                ["content"] = string.IsNullOrWhiteSpace(ideAction.Selection.Content) ? null : Trim(ideAction.Selection.Content, 400, false)
            };
        }

        // A symbol with a blank name is dropped entirely, even if its kind or lines are set, and
        // Kind itself may still be null.
        if (ideAction.Symbol is not null && !string.IsNullOrWhiteSpace(ideAction.Symbol.Name))
        {
            payload["symbol"] = new Dictionary<string, object?>
            {
                ["name"] = ideAction.Symbol.Name,
                ["kind"] = ideAction.Symbol.Kind,
                ["startLine"] = ideAction.Symbol.StartLine,
                ["endLine"] = ideAction.Symbol.EndLine
            };
        }

        return payload;
    }

    /// <summary>
    /// Serializes with the shared JsonOptions, so the block's formatting follows those settings.
    /// </summary>
    private static string BuildIdeActionBlock(AgentIdeActionContext? ideAction)
    {
        var payload = BuildIdeActionPayload(ideAction);
        if (payload is not null)
        {
            return JsonSerializer.Serialize(payload, JsonOptions);
        }

        return "(None provided)";
    }

    /// <summary>
    /// Primary and dependent files are de-duplicated case-insensitively and sorted. Reasons keep
    /// their original order, skip entries missing a file or reason, and are capped at 30 without
    /// de-duplication. The placeholder is returned only when all three lists end up empty.
    /// </summary>
    private static string BuildDependencyImpactBlock(DependencyImpactSet? impact)
    {
        if (impact is null)
        {
            return "(None provided)";
        }

        var primaryFiles = impact.PrimaryFiles
            .Where(file => !string.IsNullOrWhiteSpace(file))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var dependentFiles = impact.DependentFiles
            .Where(file => !string.IsNullOrWhiteSpace(file))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var reasonLines = impact.Reasoning
            .Where(reason => !string.IsNullOrWhiteSpace(reason.File) && !string.IsNullOrWhiteSpace(reason.Reason))
            .Select(reason => $"* {reason.File}: {reason.Reason}")
            .Take(30)
            .ToArray();

        if (primaryFiles.Length == 0 && dependentFiles.Length == 0 && reasonLines.Length == 0)
        {
            return "(None provided)";
        }

        var primaryFilesLabel = FormatBoundedList(primaryFiles, ModifyDiagnosticsMaxItems);
        var dependentFilesLabel = FormatBoundedList(dependentFiles, ModifyDiagnosticsMaxItems);
        // Both file labels are bounded to ModifyDiagnosticsMaxItems, and an empty reasoning list
        // is shown as "* (none)" so the layout stays fixed.
        return string.Join("\n", [
            $"primaryFiles: {primaryFilesLabel}",
            $"dependentFiles: {dependentFilesLabel}",
            "reasoning:",
            reasonLines.Length == 0 ? "* (none)" : string.Join("\n", reasonLines)
        ]);
    }

    /// <summary>
    /// Comma-joins at most maxItems values and reports the overflow count. For example, five values
    /// with a maxItems of 3 give "a, b, c (+2 more)", and an empty list gives "(none)".
    /// </summary>
    private static string FormatBoundedList(IReadOnlyList<string> values, int maxItems)
    {
        if (values.Count == 0)
        {
            return "(none)";
        }

        var limited = values.Take(maxItems).ToArray();
        if (values.Count <= maxItems)
        {
            return string.Join(", ", limited);
        }

        return $"{string.Join(", ", limited)} (+{values.Count - maxItems} more)";
    }

    /// <summary>
    /// A missing symbol shows as "(none)" and a missing risk level defaults to "low", which keeps
    /// the dependent-file instruction from treating unknown risk as medium or high.
    /// </summary>
    private static string BuildImpactAnalysisBlock(ImpactAnalysisResult? analysis)
    {
        if (analysis is null)
        {
            return "(None provided)";
        }

        var symbolLabel = string.IsNullOrWhiteSpace(analysis.Symbol) ? "(none)" : analysis.Symbol;
        var riskLabel = string.IsNullOrWhiteSpace(analysis.RiskLevel) ? "low" : analysis.RiskLevel;
        // De-duplication and sorting happen before the 40-file cap, so the first 40 in
        // case-insensitive alphabetical order are kept.
        var recommendedFiles = analysis.RecommendedFiles
            .Where(file => !string.IsNullOrWhiteSpace(file))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            .Take(40)
            .ToArray();
        // Usages lacking a path, symbol name or usage type are dropped. The rest are ordered by
        // path, then start line, and cap at 40, each rendered as "* path:start-end type (symbol)".
        var usages = analysis.Usages
            .Where(usage => !string.IsNullOrWhiteSpace(usage.FilePath)
                            && !string.IsNullOrWhiteSpace(usage.SymbolName)
                            && !string.IsNullOrWhiteSpace(usage.UsageType))
            .OrderBy(usage => usage.FilePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(usage => usage.StartLine)
            .Take(40)
            .Select(usage => $"* {usage.FilePath}:{usage.StartLine}-{usage.EndLine} {usage.UsageType} ({usage.SymbolName})")
            .ToArray();

        var recommendedFilesLine = recommendedFiles.Length == 0 ? "(none)" : string.Join(", ", recommendedFiles);
        var usagesBlock = usages.Length == 0 ? "* (none)" : string.Join("\n", usages);
        return string.Join("\n", [
            $"symbol: {symbolLabel}",
            $"riskLevel: {riskLabel}",
            $"recommendedFiles: {recommendedFilesLine}",
            "usages:",
            usagesBlock
        ]);
    }

    /// <summary>
    /// Sections need both a path and content. Duplicates share a key built from the normalized
    /// path, purpose and line range, and the first of each group is kept. Ordering is by purpose
    /// rank, then path, then start line, with a missing start line sorting last via int.MaxValue.
    /// At most PlannerContextMaxSections sections are kept.
    /// </summary>
    private static string BuildPlannerContextBlock(IReadOnlyList<CodeContextSection> sections)
    {
        var relevantSections = sections
            .Where(section => !string.IsNullOrWhiteSpace(section.Path) && !string.IsNullOrWhiteSpace(section.Content))
            .GroupBy(section => $"{ScopedSectionPathRules.NormalizePath(section.Path) ?? section.Path}|{section.Purpose}|{section.StartLine}|{section.EndLine}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(GetPlannerSectionRank)
            .ThenBy(section => ScopedSectionPathRules.NormalizePath(section.Path) ?? section.Path, StringComparer.OrdinalIgnoreCase)
            .ThenBy(section => section.StartLine ?? int.MaxValue)
            .Take(PlannerContextMaxSections)
            .ToArray();

        if (relevantSections.Length == 0)
        {
            return string.Empty;
        }

        return string.Join("\n\n", relevantSections.Select(section =>
        {
            var path = ScopedSectionPathRules.NormalizePath(section.Path) ?? section.Path;
            var startLine = Math.Max(1, section.StartLine ?? 1);
            var endLine = Math.Max(startLine, section.EndLine ?? startLine);
            // The range is printed only when at least one bound was supplied, so sections without
            // line data get no range.
            var lineRange = section.StartLine.HasValue || section.EndLine.HasValue
                ? $" lines {startLine}-{endLine}"
                : string.Empty;
            var purpose = string.IsNullOrWhiteSpace(section.Purpose) ? "context" : section.Purpose!.Trim();
            var source = string.IsNullOrWhiteSpace(section.Source) ? string.Empty : $" source={section.Source!.Trim()}";
            // Each section renders as a "### path lines a-b (purpose source=x)" heading followed
            // by its bounded content, and sections are separated by a blank line.
            return $"### {path}{lineRange} ({purpose}{source})\n{BuildPlannerSectionContent(section)}";
        }));
    }

    /// <summary>
    /// Content within its purpose's limit is returned unchanged. Current-file context keeps its
    /// head and tail, and any other section is passed through Trim. The head/tail branch matches
    /// purpose by substring, while the limit lookup requires an exact purpose.
    /// </summary>
    private static string BuildPlannerSectionContent(CodeContextSection section)
    {
        var content = section.Content ?? string.Empty;
        var limit = GetPlannerSectionCharLimit(section);
        if (content.Length <= limit)
        {
            return content;
        }

        var purpose = section.Purpose ?? string.Empty;
        if (purpose.Contains("current_file_context", StringComparison.OrdinalIgnoreCase))
        {
            // Out of the limit, 48 characters are set aside before halving. With a limit of 1048
            // and 3000 characters of content, startCount is 500 and endStart is 2500, so the first
            // and last 500 characters surround the marker.
            var startCount = Math.Max(1, (limit - 48) / 2);
            // Math.Max keeps the tail from starting before the end of the head, so no text is
            // repeated.
            var endStart = Math.Max(startCount, content.Length - startCount);
            return content[..startCount] + "\n\n... middle of current file omitted ...\n\n" + content[endStart..];
        }

        return Trim(content, limit, true);
    }

    /// <summary>
    /// Checks run in order and the first match wins: "plan_step_file" ranks 0 despite containing
    /// "file", "current_file_context" ranks 1, "retrieval_file" ranks 2, and a null or unmatched
    /// purpose ranks 4.
    /// </summary>
    private static int GetPlannerSectionRank(CodeContextSection section)
    {
        var purpose = section.Purpose ?? string.Empty;
        if (purpose.Contains("plan_step_file", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (purpose.Contains("current", StringComparison.OrdinalIgnoreCase)
            || purpose.Contains("selected", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (purpose.Contains("retrieval", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (purpose.Contains("file", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        return 4;
    }

    /// <summary>
    /// Purposes must equal one of the two names, ignoring case, to get a special limit; every other
    /// purpose uses PlannerContextMaxCharsPerSection.
    /// </summary>
    private static int GetPlannerSectionCharLimit(CodeContextSection section)
    {
        if (string.Equals(section.Purpose, "current_file_context", StringComparison.OrdinalIgnoreCase))
        {
            return PlannerCurrentFileContextMaxChars;
        }

        if (string.Equals(section.Purpose, "plan_step_file", StringComparison.OrdinalIgnoreCase))
        {
            return PlannerPrimaryFileContextMaxChars;
        }

        return PlannerContextMaxCharsPerSection;
    }
}
