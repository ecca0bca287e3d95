/*
 * Decides how much repository context a planner prompt gets, and trims code-context sections to
 * per-category token budgets. ResolveCanonicalEnvelope picks the request envelope.
 * CanonicalizeIntentForPrompt then keeps only sections in resolved or active files and passes them
 * to ApplyPromptContextBudget. That method groups sections by ClassifyContextCategory, asks
 * _contextOperatingSystem for allocations, and lets FitSectionsToBudget keep or compress sections
 * within each category. ResolvePlannerContext uses regex checks on the prompt to decide whether
 * repository files and dependency-impact metadata are included. Workspace diagnostics are rendered
 * either as dictionary payloads or as a text block, both ranked toward required and target paths.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Models;
using TaskTypeModel = GarneTo.Api.Core.Agent.Models.TaskType;

namespace GarneTo.Api.Core.Agent;

public sealed partial class PromptResolver : IPromptResolver
{
    /// <summary>
    /// Builds one dictionary per diagnostic for structured prompt payloads, or an empty array when
    /// the intent has none. The error/warning filter runs after Prioritize has already capped the
    /// list at maxItems, so the result can hold fewer than maxItems entries even when more blocking
    /// diagnostics exist.
    /// </summary>
    private static object[] BuildWorkspaceDiagnosticsPayload(
        AgentIntent intent,
        int maxItems,
        bool includeInformationalDiagnostics)
    {
        if (intent.Diagnostics.Count == 0)
        {
            return Array.Empty<object>();
        }

        // Focus paths are the planner's required paths plus the target path. NormalizePath can
        // yield null or blank, so those results are dropped before ranking.
        var focusedPaths = PlanningTargetResolver.GetRequiredPaths(intent)
            .Concat(string.IsNullOrWhiteSpace(intent.TargetPath) ? Array.Empty<string>() : new[] { intent.TargetPath })
            .Select(ScopedSectionPathRules.NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .ToArray();

        var diagnostics = WorkspaceDiagnosticPrioritizer.Prioritize(intent.Diagnostics, focusedPaths, maxItems);
        if (!includeInformationalDiagnostics)
        {
            diagnostics = diagnostics
                .Where(diagnostic =>
                {
                    var severity = NormalizeDiagnosticSeverity(diagnostic.Severity);
                    return severity is "error" or "warning";
                })
                .ToArray();
        }

        return diagnostics
            .Select(diagnostic => (object)new Dictionary<string, object?>
            {
                // The file falls back to the raw value when normalization yields null. Line and
                // column are clamped to at least 1, so a 0 or negative position renders as 1. A
                // blank code becomes null instead of an empty string.
                ["file"] = ScopedSectionPathRules.NormalizePath(diagnostic.File) ?? diagnostic.File,
                ["severity"] = NormalizeDiagnosticSeverity(diagnostic.Severity),
                ["line"] = Math.Max(1, diagnostic.Line),
                ["column"] = Math.Max(1, diagnostic.Column),
                ["message"] = Trim(diagnostic.Message ?? string.Empty, 220),
                ["code"] = string.IsNullOrWhiteSpace(diagnostic.Code) ? null : Trim(diagnostic.Code!, 64)
            })
            .ToArray();
    }

    /// <summary>
    /// Uses keyword regexes on the user's wording, plus scope signals from the envelope and intent,
    /// to choose the planner context. Pure explanations and self-contained generation requests get
    /// no repository metadata at all.
    /// </summary>
    private static PlannerContext ResolvePlannerContext(
        AgentIntent intent,
        CanonicalRequestEnvelope canonicalEnvelope)
    {
        // The raw original input is preferred over the objective, so the checks see the user's own
        // phrasing when it exists.
        var requestedPrompt = !string.IsNullOrWhiteSpace(intent.OriginalInput)
            ? intent.OriginalInput
            : intent.Objective;
        var normalizedPrompt = (requestedPrompt ?? string.Empty).Trim();
        var explanationIntentDetected = Regex.IsMatch(
                normalizedPrompt,
                @"\b(explain|what is|what are|how does|how do|why|walk me through|concept)\b",
                RegexOptions.IgnoreCase)
            || Regex.IsMatch(
                normalizedPrompt,
                @"\b(example|examples|sample|snippet|demo)\b",
                RegexOptions.IgnoreCase);
        // Needs a preposition followed within 30 characters by a scope noun, e.g. "add logging in
        // the project" matches but "project plan" alone does not.
        var projectScopeDetected = Regex.IsMatch(
            normalizedPrompt,
            @"\b(in|into|within|inside|under)\b[\s\S]{0,30}\b(project|workspace|repo|repository|solution|codebase|folder)\b",
            RegexOptions.IgnoreCase);
        var writeIntentDetected = Regex.IsMatch(
                normalizedPrompt,
                @"\b(update|modify|refactor|apply|change|patch|edit|fix|rename|remove|delete|rewrite|implement|add)\b",
                RegexOptions.IgnoreCase);
        // Matches an @-mention token or a name ending in one of the listed source or config
        // extensions, such as "Startup.cs".
        var explicitFileReferenceDetected = Regex.IsMatch(
            normalizedPrompt,
            @"(^|\s)@[^\s]+|[A-Za-z0-9._/-]+\.(cs|csproj|sln|ts|tsx|js|jsx|json|py|java|go|rb|php|cpp|c|h|md|xml|yml|yaml|sql)\b",
            RegexOptions.IgnoreCase);
        // Unlike the regex checks, this comes from structured context: an active file, resolved
        // files, relevant sections or an IDE action.
        var termHintDetected = !string.IsNullOrWhiteSpace(canonicalEnvelope.Scope.ActiveFile)
                               || canonicalEnvelope.Scope.ResolvedFiles.Count > 0
                               || intent.RelevantSections.Count > 0
                               || intent.IdeAction is not null;
        var standaloneGenerationDetected = Regex.IsMatch(
            normalizedPrompt,
            @"\b(generate|write|create|show)\b[\s\S]{0,60}\b(class|function|code|program|script|snippet|artifact)\b",
            RegexOptions.IgnoreCase);
        // A request like "write a class that parses CSV" counts as standalone only when it names
        // no project scope, file or write verb and no file, section or IDE action is present.
        var standaloneArtifactRequestDetected = standaloneGenerationDetected
                                                && !projectScopeDetected
                                                && !writeIntentDetected
                                                && !explicitFileReferenceDetected
                                                && !termHintDetected;
        // Any write verb, file reference or project scope makes the request count as modifying
        // code, and that overrides explanation wording.
        var executableModify = writeIntentDetected || explicitFileReferenceDetected || projectScopeDetected;
        var includeRepositoryMetadata = executableModify
                                        || (termHintDetected && !explanationIntentDetected && !standaloneArtifactRequestDetected);
        // For example, "how does caching work" returns no metadata, while "explain and fix
        // Cache.cs" passes on because "fix" and the file name set executableModify.
        if (explanationIntentDetected && !executableModify)
        {
            return PlannerContext.NoRepositoryMetadata;
        }

        if (standaloneArtifactRequestDetected)
        {
            return PlannerContext.NoRepositoryMetadata;
        }

        // Impact metadata needs impact data on the intent, repository metadata already enabled,
        // and a change that can touch relationships between existing code; all three must hold.
        var includeImpactAnalysis = intent.DependencyImpact is not null
                                     || intent.ImpactAnalysis is not null;
        var includeRelationshipAwareContext = CanAffectExistingCodeRelationships(intent, normalizedPrompt);

        return new PlannerContext(
            IncludeRepositoryFiles: includeRepositoryMetadata,
            IncludeDependencyImpactMetadata: includeRepositoryMetadata
                                             && includeImpactAnalysis
                                             && includeRelationshipAwareContext,
            IsBugFix: canonicalEnvelope.Intent.ModelTaskType == TaskTypeModel.Fix);
    }

    /// <summary>
    /// Returns true for a trimmed, case-insensitive risk level of "medium" or "high", or for
    /// dependency impact listing any dependent file or reasoning. Otherwise it falls back to
    /// relationship keywords in the prompt, so "rename the DTO" returns true.
    /// </summary>
    private static bool CanAffectExistingCodeRelationships(
        AgentIntent intent,
        string normalizedPrompt)
    {
        if (intent.ImpactAnalysis is not null)
        {
            var normalizedRiskLevel = (intent.ImpactAnalysis.RiskLevel ?? string.Empty)
                .Trim()
                .ToLowerInvariant();
            if (normalizedRiskLevel is "medium" or "high")
            {
                return true;
            }
        }

        if (intent.DependencyImpact is not null
            && (intent.DependencyImpact.DependentFiles.Count > 0
                || intent.DependencyImpact.Reasoning.Count > 0))
        {
            return true;
        }

        return Regex.IsMatch(
            normalizedPrompt,
            @"\b(interface|contract|dto|request|response|signature|public api|dependency|dependencies|usage|usages|rename|update usages|constructor injection|di registration|inheritance|implements?)\b",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Renders diagnostics as bullet lines such as "* src/A.cs:12:5 error [CS0103] message". It
    /// returns "(None provided)" when there are none or when ranking keeps none.
    /// </summary>
    private static string BuildWorkspaceDiagnosticsBlock(AgentIntent intent)
    {
        if (intent.Diagnostics.Count == 0)
        {
            return "(None provided)";
        }

        var focusedPaths = PlanningTargetResolver.GetRequiredPaths(intent)
            .Concat(string.IsNullOrWhiteSpace(intent.TargetPath) ? Array.Empty<string>() : new[] { intent.TargetPath })
            .Select(ScopedSectionPathRules.NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .ToArray();

        var diagnostics = WorkspaceDiagnosticPrioritizer.Prioritize(intent.Diagnostics, focusedPaths, maxItems: 24);
        if (diagnostics.Count == 0)
        {
            return "(None provided)";
        }

        // Errors and warnings are shown when any exist. Only when every ranked entry is of lower
        // severity are the first eight of those shown instead, so the block is not empty.
        var blockingDiagnostics = diagnostics
            .Where(diagnostic =>
            {
                var severity = NormalizeDiagnosticSeverity(diagnostic.Severity);
                return severity is "error" or "warning";
            })
            .Take(24)
            .ToArray();
        var diagnosticsToRender = blockingDiagnostics.Length > 0
            ? blockingDiagnostics
            : diagnostics.Take(8).ToArray();

        return string.Join(
            "\n",
            diagnosticsToRender.Select(diagnostic =>
            {
                var file = ScopedSectionPathRules.NormalizePath(diagnostic.File) ?? diagnostic.File;
                var severity = NormalizeDiagnosticSeverity(diagnostic.Severity);
                var code = string.IsNullOrWhiteSpace(diagnostic.Code) ? string.Empty : $" [{diagnostic.Code}]";
                // Positions are clamped to at least 1 as in the payload form, and the message is
                // passed through Trim with a limit of 180.
                return $"* {file}:{Math.Max(1, diagnostic.Line)}:{Math.Max(1, diagnostic.Column)} {severity}{code} {Trim(diagnostic.Message, 180)}";
            }));
    }

    /// <summary>
    /// An envelope already carried by the intent wins. Otherwise one is built from the intent and
    /// task type.
    /// </summary>
    private static CanonicalRequestEnvelope ResolveCanonicalEnvelope(
        AgentIntent intent,
        TaskTypeModel taskType)
    {
        return intent.CanonicalEnvelope
               ?? CanonicalRequestEnvelopeAdapter.CreatePromptEnvelope(
                   intent,
                   taskType);
    }

    /// <summary>
    /// Produces a copy of the intent limited to resolved scope and budgeted sections, together with
    /// the budget summary.
    /// </summary>
    private CanonicalizedPromptIntent CanonicalizeIntentForPrompt(
        AgentIntent intent,
        CanonicalRequestEnvelope canonicalEnvelope,
        TaskTypeModel taskType)
    {
        // Paths are trimmed, use forward slashes and are deduplicated case-insensitively, so
        // "Src\\A.cs" and "src/A.cs" count as one file.
        var resolvedFiles = canonicalEnvelope.Scope.ResolvedFiles
            .Select(path => path?.Trim().Replace('\\', '/'))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var selectedActiveFile = string.IsNullOrWhiteSpace(canonicalEnvelope.Scope.ActiveFile)
            ? intent.TargetPath
            : canonicalEnvelope.Scope.ActiveFile;
        // The active file is added to the lookup set so its sections survive even when the
        // envelope's resolved list omits it.
        var resolvedFileSet = new HashSet<string>(resolvedFiles, StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(selectedActiveFile))
        {
            resolvedFileSet.Add(selectedActiveFile.Trim().Replace('\\', '/'));
        }

        // A section is kept only if its normalized path is in the set. Sections with a null or
        // blank path are always dropped.
        var scopedSections = intent.RelevantSections
            .Where(section =>
                {
                    var path = section.Path?.Trim().Replace('\\', '/');
                    return !string.IsNullOrWhiteSpace(path) && resolvedFileSet.Contains(path!);
                })
            .ToArray();
        var budgetedContext = ApplyPromptContextBudget(scopedSections, taskType, selectedActiveFile);
        var promptSections = budgetedContext.Sections;

        // Objective and OriginalInput use opposite fallback orders. Objective prefers the intent's
        // objective, then the envelope's user input, then the original input. OriginalInput
        // prefers the envelope's user input, then the original input, then the objective. Both
        // results pass through SanitizeExecutionInput.
        var promptIntent = intent with
        {
            SessionId = intent.SessionId,
            Objective = SanitizeExecutionInput(
                !string.IsNullOrWhiteSpace(intent.Objective)
                    ? intent.Objective
                    : (string.IsNullOrWhiteSpace(canonicalEnvelope.UserInput)
                        ? intent.OriginalInput
                        : canonicalEnvelope.UserInput)),
            OriginalInput = SanitizeExecutionInput(
                !string.IsNullOrWhiteSpace(canonicalEnvelope.UserInput)
                    ? canonicalEnvelope.UserInput
                    : (string.IsNullOrWhiteSpace(intent.OriginalInput)
                        ? intent.Objective
                        : intent.OriginalInput)),
            TargetPath = selectedActiveFile,
            OutputPath = intent.OutputPath,
            IsNewFileCreation = intent.IsNewFileCreation,
            IdeAction = intent.IdeAction,
            RelevantSections = promptSections,
            DiscoveredFiles = resolvedFiles,
            DependencyImpact = canonicalEnvelope.Scope.DependencyImpact ?? intent.DependencyImpact,
            ImpactAnalysis = intent.ImpactAnalysis,
            Diagnostics = canonicalEnvelope.Scope.Diagnostics?.Count > 0
                ? canonicalEnvelope.Scope.Diagnostics
                : intent.Diagnostics,
            UseLocal = intent.UseLocal,
            HighRiskApprovalGranted = intent.HighRiskApprovalGranted,
            OperationBatchIndex = intent.OperationBatchIndex,
            OperationBatchTotal = intent.OperationBatchTotal,
            CurrentOperationBatch = intent.CurrentOperationBatch,
            PendingOperationCount = intent.PendingOperationCount,
            CanonicalEnvelope = canonicalEnvelope
        };

        // The summary is null when no section survived scoping or the task type has no default
        // profile.
        return new CanonicalizedPromptIntent(promptIntent, budgetedContext.Summary);
    }

    /// <summary>
    /// Fits sections into token budgets per category while keeping their original relative order in
    /// the output.
    /// </summary>
    private BudgetedPromptContext ApplyPromptContextBudget(
        IReadOnlyList<CodeContextSection> sections,
        TaskTypeModel taskType,
        string? activeFile)
    {
        // Zero or one section skips allocation. A single section reports its own estimate as both
        // allocated and total budget, with a category count of 1. An empty list gets a null
        // summary.
        if (sections.Count <= 1)
        {
            return new BudgetedPromptContext(
                sections,
                sections.Count == 0
                    ? null
                    : new PromptContextBudgetSummary
                    {
                        AllocatedTokens = sections.Sum(EstimateSectionTokens),
                        TotalBudget = sections.Sum(EstimateSectionTokens),
                        CategoryCount = sections.Select(ClassifyContextCategory).Distinct().Count()
                    });
        }

        // With no default profile for the task type, sections pass through unbudgeted.
        var profile = _contextOperatingSystem.GetDefaultProfile(taskType);
        if (profile.Count == 0)
        {
            return new BudgetedPromptContext(sections, null);
        }

        // Each section records its input position so the final output can restore that order after
        // grouping.
        var promptSections = sections
            .Select((section, index) => new IndexedPromptSection(index, section, ClassifyContextCategory(section)))
            .ToArray();
        // Each category asks for the sum of its sections' estimates; two scope-file sections of
        // 300 and 500 tokens ask for 800. Categories missing from the profile default to priority
        // 50, not required, importance 1.0.
        var categoryBudgets = promptSections
            .GroupBy(section => section.Category)
            .Select(group =>
            {
                var profileEntry = profile.FirstOrDefault(entry => entry.Category == group.Key);
                var requestedTokens = group.Sum(entry => EstimateSectionTokens(entry.Section));
                return new ContextBudget
                {
                    Category = group.Key,
                    MaxTokens = requestedTokens,
                    Priority = profileEntry?.Priority ?? 50,
                    IsRequired = profileEntry?.IsRequired ?? false,
                    ImportanceScore = profileEntry?.ImportanceScore ?? 1.0
                };
            })
            .ToArray();

        var allocationResult = _contextOperatingSystem.Allocate(taskType, categoryBudgets);
        // ToDictionary throws if the allocation result repeats a category.
        var allocationByCategory = allocationResult.Allocations.ToDictionary(allocation => allocation.Category);

        var boundedSections = new List<IndexedPromptSection>(promptSections.Length);
        foreach (var group in promptSections.GroupBy(section => section.Category))
        {
            // A category the allocator did not return keeps its full requested token count.
            var allocatedTokens = allocationByCategory.TryGetValue(group.Key, out var allocation)
                ? allocation.AllocatedTokens
                : group.Sum(entry => EstimateSectionTokens(entry.Section));
            boundedSections.AddRange(FitSectionsToBudget(group.ToArray(), group.Key, allocatedTokens, activeFile));
        }

        // Sorting by the recorded index undoes both the category grouping and the priority
        // ordering inside each category.
        var orderedSections = boundedSections
            .OrderBy(section => section.Index)
            .Select(section => section.Section)
            .ToArray();

        return new BudgetedPromptContext(
            orderedSections,
            new PromptContextBudgetSummary
            {
                AllocatedTokens = allocationByCategory.Values.Sum(allocation => allocation.AllocatedTokens),
                TotalBudget = allocationByCategory.Values.Sum(allocation => allocation.RequestedTokens),
                CompressedTokens = allocationByCategory.Values
                    .Where(allocation => allocation.Compressed)
                    .Sum(allocation => Math.Max(0, allocation.OriginalTokens - allocation.AllocatedTokens)),
                TruncatedTokens = allocationByCategory.Values
                    .Sum(allocation => Math.Max(0, allocation.RequestedTokens - allocation.AllocatedTokens)),
                CategoryCount = allocationByCategory.Count
            });
    }

    /// <summary>
    /// Greedily keeps sections by priority inside one category. A section is kept whole if it fits;
    /// otherwise it is compressed into what is left or skipped.
    /// </summary>
    private IReadOnlyList<IndexedPromptSection> FitSectionsToBudget(
        IReadOnlyList<IndexedPromptSection> sections,
        ContextCategory category,
        int allocatedTokens,
        string? activeFile)
    {
        // A zero or negative allocation drops the whole category.
        if (allocatedTokens <= 0)
        {
            return Array.Empty<IndexedPromptSection>();
        }

        // Higher priority for the active file comes first, and ties keep input order.
        var orderedSections = sections
            .OrderByDescending(section => GetPromptSectionPriority(section.Section, activeFile))
            .ThenBy(section => section.Index)
            .ToArray();
        var keptSections = new List<IndexedPromptSection>(orderedSections.Length);
        var remainingTokens = allocatedTokens;
        foreach (var section in orderedSections)
        {
            var originalTokens = EstimateSectionTokens(section.Section);
            if (originalTokens <= remainingTokens)
            {
                keptSections.Add(section);
                remainingTokens -= originalTokens;
                continue;
            }

            // A section that does not fit is skipped, not the loop, so a later smaller section can
            // still fit. With fewer than 24 tokens left, or for verbatim-only sections, no
            // compression is tried.
            if (remainingTokens < 24
                || ShouldKeepSectionVerbatim(section.Section))
            {
                continue;
            }

            // Worked example: with a budget of 1000 and sections of 600, 500 and 300 tokens, 600
            // fits (400 left). The 500-token section is compressed to at most 400, say 380 (20
            // left). The 300-token section is then skipped because 20 is under 24.
            var compressed = _contextOperatingSystem.Compress(
                section.Section.Content,
                category,
                ResolveCompressionStrategy(category),
                remainingTokens);
            if (string.IsNullOrWhiteSpace(compressed))
            {
                continue;
            }

            var compressedTokens = TokenEstimator.Estimate(compressed);
            // If the category's strategy overshoots, a second pass with CompressionStrategy.None
            // runs on the already compressed text with the same limit.
            if (compressedTokens > remainingTokens)
            {
                compressed = _contextOperatingSystem.Compress(
                    compressed,
                    category,
                    CompressionStrategy.None,
                    remainingTokens);
                compressedTokens = TokenEstimator.Estimate(compressed);
            }

            // Empty output, a zero estimate or a result still over the limit means the section is
            // dropped.
            if (string.IsNullOrWhiteSpace(compressed) || compressedTokens <= 0 || compressedTokens > remainingTokens)
            {
                continue;
            }

            // Only the content changes; path, line range, members, hash and source are carried
            // over from the uncompressed section.
            keptSections.Add(section with
            {
                Section = new CodeContextSection
                {
                    Path = section.Section.Path,
                    Purpose = section.Section.Purpose,
                    StartLine = section.Section.StartLine,
                    EndLine = section.Section.EndLine,
                    Content = compressed,
                    Members = section.Section.Members,
                    ContentHash = section.Section.ContentHash,
                    Source = section.Section.Source
                }
            });
            remainingTokens -= compressedTokens;
        }

        return keptSections;
    }

    /// <summary>
    /// Checks run in order, so distilled knowledge wins over retrieval or investigation markers on
    /// the same section. Sections with no matching source or purpose, including null ones, count as
    /// scope files.
    /// </summary>
    private static ContextCategory ClassifyContextCategory(CodeContextSection section)
    {
        if (string.Equals(section.Source, "distilled_knowledge", StringComparison.OrdinalIgnoreCase)
            || string.Equals(section.Purpose, "distilled_knowledge", StringComparison.OrdinalIgnoreCase))
        {
            return ContextCategory.DistilledKnowledge;
        }

        if (string.Equals(section.Source, "codebase_retrieval", StringComparison.OrdinalIgnoreCase)
            || string.Equals(section.Purpose, "retrieval", StringComparison.OrdinalIgnoreCase)
            || string.Equals(section.Purpose, "related_file", StringComparison.OrdinalIgnoreCase)
            || string.Equals(section.Purpose, "batch_execution_guidance", StringComparison.OrdinalIgnoreCase))
        {
            return ContextCategory.Retrieval;
        }

        if (string.Equals(section.Source, "llm_investigation", StringComparison.OrdinalIgnoreCase)
            || section.Purpose?.StartsWith("llm_investigation", StringComparison.OrdinalIgnoreCase) == true)
        {
            return ContextCategory.Investigation;
        }

        return ContextCategory.ScopeFiles;
    }
}
