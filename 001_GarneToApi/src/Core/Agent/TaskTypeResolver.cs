/*
 * Decides which task type an agent request should run as by walking an ordered rule list in
 * Resolve and logging the winning rule through Decide. The rules draw on the caller's task-type
 * hint, the conversation stage and mode, an IDE action id, explicit file references, and keyword
 * and regex matches on the objective. Scope helpers judge whether a request names one concrete
 * target or reaches across many files, and that steers fresh chat requests toward Plan. The only
 * instance state is the optional logger; the static regexes and word lists are shared and
 * read-only.
 */
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class TaskTypeResolver : ITaskTypeResolver
{
    private readonly Microsoft.Extensions.Logging.ILogger<TaskTypeResolver>? _logger;

    public TaskTypeResolver(Microsoft.Extensions.Logging.ILogger<TaskTypeResolver>? logger = null)
    {
        _logger = logger;
    }
    private GarneTo.Api.Core.Agent.Models.TaskType Decide(
        GarneTo.Api.Core.Agent.Models.TaskType taskType,
        string rule,
        GarneTo.Api.Contracts.AgentRequest request)
    {
        _logger?.LogInformation(
            "Task type resolved. taskType={TaskType} rule={Rule} requestTaskType={RequestTaskType} inputLength={InputLength}",
            taskType,
            rule,
            request.TaskType?.ToString() ?? "<none>",
            (request.Input ?? string.Empty).Length);

        return taskType;
    }

    /// <summary>
    /// Phrases from summary or memory-compaction prompts, kept lowercase because they are matched
    /// against lowered text.
    /// </summary>
    private static readonly string[] MetaPromptMarkers =
    [
        "new messages to incorporate:",
        "summarize the conversation into compact technical memory",
        "previous context summary:",
        "conversation summary:"
    ];
    private static readonly Regex BroadScopeIntentRegex = new(
        @"\b(all|each|every|across|throughout|multiple|many)\b|\bin\s+folder\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex ExplicitFileReferenceRegex = new(
        @"(^|\s)@([^\s]+)|\b([A-Za-z]:)?[A-Za-z0-9_./\\-]+\.[A-Za-z0-9]+\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex LearningExampleRegex = new(
        @"\b(explain|what is|what are|how does|how do|why|walk me through|concept|example|examples|sample|snippet|demo)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches an in/into/within/inside/under word followed within 30 characters by project, repo,
    /// folder and the like, as in "add a sample into my project".
    /// </summary>
    private static readonly Regex ExplicitProjectIntegrationRegex = new(
        @"\b(in|into|within|inside|under)\b[\s\S]{0,30}\b(project|workspace|repo|repository|solution|codebase|folder)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex CurrentFileReferenceRegex = new(
        @"\b(this file|current file|active file|opened file|that file|same file|selected code|selection|highlighted code|this snippet)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Words ending in s that ContainsPluralTarget must not read as plural target nouns.
    /// </summary>
    private static readonly HashSet<string> IgnoredPluralTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "this",
        "is",
        "was",
        "has",
        "does",
        "plus",
        "files"
    };

    /// <summary>
    /// Rules run in priority order and the first match wins. Reordering changes results, for
    /// example a caller-supplied Fix must beat IDE actions, while meta and learning prompts beat
    /// everything.
    /// </summary>
    public GarneTo.Api.Core.Agent.Models.TaskType Resolve(AgentRequest request, AgentIntent intent)
    {
        // Lowered once because the keyword checks below compare ordinally against lowercase
        // keywords.
        var objective = intent.Objective.ToLowerInvariant();
        // Only a chat-mode request at the intent stage counts as a new conversation, and the
        // planning rules below depend on that.
        var isFreshConversation =
            request.Context.Stage == RequestStage.Intent &&
            request.Context.Mode == AgentMode.Chat;

        if (IsMetaPrompt(intent))
        {
            return Decide(GarneTo.Api.Core.Agent.Models.TaskType.Generate, "meta-prompt", request);
        }

        if (ShouldUseDirectLearningResponse(request, intent))
        {
            return Decide(GarneTo.Api.Core.Agent.Models.TaskType.Generate, "learning-example", request);
        }

        // A Generate hint with no target path or section in either the request or the intent is
        // answered directly rather than planned.
        if (request.TaskType is GarneTo.Api.Core.Agent.Models.TaskType.Generate &&
            string.IsNullOrWhiteSpace(request.TargetPath) &&
            request.RelevantSections.Count == 0 &&
            string.IsNullOrWhiteSpace(intent.TargetPath) &&
            intent.RelevantSections.Count == 0)
        {
            return Decide(GarneTo.Api.Core.Agent.Models.TaskType.Generate, "learning-example", request);
        }

        if (request.TaskType is GarneTo.Api.Core.Agent.Models.TaskType.Modify or
            GarneTo.Api.Core.Agent.Models.TaskType.Validate or
            GarneTo.Api.Core.Agent.Models.TaskType.Review or
            GarneTo.Api.Core.Agent.Models.TaskType.Fix)
        {
            return Decide(request.TaskType.Value, "caller-supplied", request);
        }

        if (TryResolveTaskTypeFromIdeAction(intent, out var actionTaskType))
        {
            return Decide(actionTaskType, "ide-action", request);
        }

        // A Plan hint that names a specific file and asks to update it is turned into a direct
        // Modify.
        if (request.TaskType is GarneTo.Api.Core.Agent.Models.TaskType.Plan &&
            isFreshConversation &&
            ShouldTreatPlanHintAsTargetedDocumentUpdate(request, intent, objective))
        {
            return Decide(GarneTo.Api.Core.Agent.Models.TaskType.Modify, "explicit-file-reference", request);
        }

        if (isFreshConversation)
        {
            if (RequiresPlanning(intent, objective) || ShouldForcePlanForNonSpecificEdit(request, intent, objective))
            {
                return Decide(GarneTo.Api.Core.Agent.Models.TaskType.Plan, "planning-stage", request);
            }
        }

        // A Plan hint stands only in a fresh conversation or when steps already exist; otherwise
        // it falls through to the keyword rules.
        if (request.TaskType is GarneTo.Api.Core.Agent.Models.TaskType.Plan &&
            (isFreshConversation || request.Steps.Count > 0))
        {
            return Decide(GarneTo.Api.Core.Agent.Models.TaskType.Plan, "planning-stage", request);
        }

        // Any remaining non-Plan hint, such as Generate with a target, is honored here, after the
        // IDE and planning rules have had their chance.
        if (request.TaskType is not null and not GarneTo.Api.Core.Agent.Models.TaskType.Plan)
        {
            return Decide(request.TaskType.Value, "caller-supplied", request);
        }

        // Keyword groups run in the order review, validate, fix, modify, so "review the bug fix"
        // resolves to Review.
        if (ContainsAny(objective, "review", "risk analysis", "code review", "regression risk", "design risk"))
        {
            return Decide(GarneTo.Api.Core.Agent.Models.TaskType.Review, "keyword-review", request);
        }

        if (ContainsAny(objective, "validate", "validation", "verify", "check correctness"))
        {
            return Decide(GarneTo.Api.Core.Agent.Models.TaskType.Validate, "keyword-validate", request);
        }

        if (ContainsAny(objective, "fix", "bug", "error", "exception", "failing", "broken"))
        {
            return Decide(GarneTo.Api.Core.Agent.Models.TaskType.Fix, "keyword-fix", request);
        }

        if (ContainsAny(objective, "modify", "update", "change", "patch", "diff", "edit", "refactor", "add ", "implement", "provide", "introduce", "support for", "feature for", "ability to") ||
            LooksLikeEditObjective(objective))
        {
            return Decide(GarneTo.Api.Core.Agent.Models.TaskType.Modify, "keyword-modify", request);
        }

        // Error diagnostics count only when no keyword rule matched, for example an objective like
        // "look at this" with an error-severity diagnostic attached.
        if (HasErrorDiagnostics(intent, request))
        {
            return Decide(GarneTo.Api.Core.Agent.Models.TaskType.Fix, "error-diagnostics", request);
        }

        return Decide(GarneTo.Api.Core.Agent.Models.TaskType.Generate, "fallthrough", request);
    }

    private static bool RequiresPlanning(AgentIntent intent, string objective)
    {
        if (HasMultipleTargetFiles(intent))
        {
            return true;
        }

        return IsBroadPrompt(intent, objective);
    }

    private static bool HasMultipleTargetFiles(AgentIntent intent)
    {
        // Take(2) stops after the second distinct path, since only "more than one" matters; paths
        // that differ only in case count once.
        var targetPaths = PlanningTargetResolver
            .GetRequiredPaths(intent)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .Count();

        return targetPaths > 1;
    }

    private static bool IsBroadPrompt(AgentIntent intent, string objective)
    {
        if (string.IsNullOrWhiteSpace(objective))
        {
            return false;
        }

        // Order matters here: broad wording wins even when a file is named, while a named target
        // beats several relevant sections or discovered files.
        if (HasGenericMultiFileIntent(objective))
        {
            return true;
        }

        if (HasSpecificModifyTarget(intent) || HasExplicitFileReference(objective))
        {
            return false;
        }

        if (intent.RelevantSections.Count > 1 || intent.DiscoveredFiles.Count > 1)
        {
            return true;
        }

        return LooksLikeEditObjective(objective);
    }

    /// <summary>
    /// Applies only to Modify or Fix hints or edit-like objectives. Such a request is planned when
    /// it spans many files or names no concrete target, so "update logging" with no path returns
    /// true.
    /// </summary>
    private static bool ShouldForcePlanForNonSpecificEdit(AgentRequest request, AgentIntent intent, string objective)
    {
        if (request.TaskType is not GarneTo.Api.Core.Agent.Models.TaskType.Modify and not GarneTo.Api.Core.Agent.Models.TaskType.Fix &&
            !LooksLikeEditObjective(objective))
        {
            return false;
        }

        if (HasMultipleTargetFiles(intent) || HasGenericMultiFileIntent(objective))
        {
            return true;
        }

        return !HasSpecificModifyTarget(intent) && !HasExplicitFileReference(objective);
    }

    private static bool ShouldTreatPlanHintAsTargetedDocumentUpdate(AgentRequest request, AgentIntent intent, string objective)
    {
        // An explicit artifact-update continuation is enough on its own, before any stage or
        // target check.
        if (request.Continuation?.RequestedRelation == AgentContinuationRelation.ArtifactUpdate)
        {
            return true;
        }

        if (request.Context.Stage != RequestStage.Intent)
        {
            return false;
        }

        var hasSpecificTarget = HasSpecificModifyTarget(intent)
                                || !string.IsNullOrWhiteSpace(request.TargetPath)
                                || HasExplicitFileReference(objective);
        if (!hasSpecificTarget)
        {
            return false;
        }

        // Needs both a concrete target and an edit word; "add " keeps its trailing space so that
        // words such as "address" do not match.
        return ContainsAny(
            objective,
            "update",
            "modify",
            "edit",
            "change",
            "append",
            "same document",
            "same file",
            "at bottom",
            "add ");
    }

    private static bool HasSpecificModifyTarget(AgentIntent intent)
    {
        if (!string.IsNullOrWhiteSpace(intent.TargetPath))
        {
            return true;
        }

        // A section counts as specific only when it has a path plus a line bound, a selected_code
        // purpose or named members.
        return intent.RelevantSections.Any(section =>
            !string.IsNullOrWhiteSpace(section.Path) &&
            (section.StartLine.HasValue ||
             section.EndLine.HasValue ||
             string.Equals(section.Purpose, "selected_code", StringComparison.OrdinalIgnoreCase) ||
             section.Members.Any()));
    }

    private static bool HasGenericMultiFileIntent(string objective)
    {
        if (string.IsNullOrWhiteSpace(objective))
        {
            return false;
        }

        return BroadScopeIntentRegex.IsMatch(objective) || ContainsPluralTarget(objective);
    }

    private static bool ContainsPluralTarget(string objective)
    {
        // Any word of four or more characters ending in s that is not in the ignored list is taken
        // as a plural target: "update models" matches on "models", while "this" and "files" are
        // skipped.
        foreach (Match match in Regex.Matches(objective, @"\b[a-zA-Z][a-zA-Z0-9_]{2,}s\b", RegexOptions.CultureInvariant))
        {
            var token = match.Value;
            if (IgnoredPluralTokens.Contains(token))
            {
                continue;
            }

            return true;
        }

        return false;
    }

    private static bool HasExplicitFileReference(string objective)
    {
        return !string.IsNullOrWhiteSpace(objective) && ExplicitFileReferenceRegex.IsMatch(objective);
    }

    private static bool LooksLikeEditObjective(string objective)
    {
        return ContainsAny(objective, "modify", "update", "change", "patch", "diff", "edit", "refactor", "fix", "logging", "instrument", "add ", "remove ");
    }

    private static bool IsMetaPrompt(AgentIntent intent)
    {
        var objective = intent.Objective.ToLowerInvariant();
        // Checks the original input as well as the objective, so a marker in either one makes this
        // a meta prompt.
        var originalInput = intent.OriginalInput.ToLowerInvariant();

        return ContainsAny(objective, MetaPromptMarkers) ||
               ContainsAny(originalInput, MetaPromptMarkers);
    }

    private static bool ShouldUseDirectLearningResponse(AgentRequest request, AgentIntent intent)
    {
        // Falls back to the objective when there is no original input; the regex ignores case, so
        // the text is not lowered.
        var sourceText = string.IsNullOrWhiteSpace(intent.OriginalInput) ? intent.Objective : intent.OriginalInput;
        if (string.IsNullOrWhiteSpace(sourceText) || !LearningExampleRegex.IsMatch(sourceText))
        {
            return false;
        }

        // A named file or "into my project" style wording rules out a standalone answer.
        if (HasExplicitFileReference(sourceText) || ExplicitProjectIntegrationRegex.IsMatch(sourceText))
        {
            return false;
        }

        var referencesCurrentDocument =
            HasExplicitFileReference(sourceText) ||
            ExplicitProjectIntegrationRegex.IsMatch(sourceText) ||
            CurrentFileReferenceRegex.IsMatch(sourceText) ||
            intent.IdeAction is not null;

        var hasConcreteTarget =
            !string.IsNullOrWhiteSpace(intent.TargetPath) ||
            intent.RelevantSections.Count > 0 ||
            intent.IdeAction is not null;
        // Current-file wording or an IDE action, together with a path or section, ties the
        // question to open code: "explain this file" with a target path returns false.
        if (hasConcreteTarget && referencesCurrentDocument)
        {
            return false;
        }

        // Otherwise only a missing, Plan or Generate hint allows it, so "what is dependency
        // injection" with no hint returns true.
        return request.TaskType is null or GarneTo.Api.Core.Agent.Models.TaskType.Plan or GarneTo.Api.Core.Agent.Models.TaskType.Generate;
    }

    private static bool HasErrorDiagnostics(AgentIntent intent, AgentRequest request)
    {
        // Intent diagnostics take precedence: if the intent has any, request diagnostics are
        // ignored, so warnings on the intent hide errors on the request.
        if (intent.Diagnostics.Count > 0)
        {
            return intent.Diagnostics.Any(diagnostic => string.Equals(diagnostic.Severity, "error", StringComparison.OrdinalIgnoreCase));
        }

        return request.Diagnostics.Any(diagnostic => string.Equals(diagnostic.Severity, "error", StringComparison.OrdinalIgnoreCase));
    }

    private static bool ContainsAny(string text, params string[] values)
    {
        // Ordinal matching relies on callers passing lowercase text, as Resolve and IsMetaPrompt
        // do.
        return KeywordMatcher.ContainsAny(text, values, StringComparison.Ordinal);
    }

    private static bool TryResolveTaskTypeFromIdeAction(AgentIntent intent, out GarneTo.Api.Core.Agent.Models.TaskType taskType)
    {
        var actionId = intent.IdeAction?.ActionId?.Trim();
        if (string.IsNullOrWhiteSpace(actionId))
        {
            taskType = GarneTo.Api.Core.Agent.Models.TaskType.Plan;
            return false;
        }

        // The action id is trimmed and compared without case; generate_tests maps to Plan, and
        // unknown ids return false with Plan as a placeholder so Resolve keeps looking.
        switch (actionId.ToLowerInvariant())
        {
            case "explain_selection":
                taskType = GarneTo.Api.Core.Agent.Models.TaskType.Generate;
                return true;
            case "update_usages":
            case "add_validation":
            case "add_logging":
                taskType = GarneTo.Api.Core.Agent.Models.TaskType.Modify;
                return true;
            case "generate_tests":
                taskType = GarneTo.Api.Core.Agent.Models.TaskType.Plan;
                return true;
            case "fix_diagnostics_in_selection":
                taskType = GarneTo.Api.Core.Agent.Models.TaskType.Fix;
                return true;
            default:
                taskType = GarneTo.Api.Core.Agent.Models.TaskType.Plan;
                return false;
        }
    }
}
