/*
 * Records what the agent does during a run and derives small decisions used around patching.
 * Action start and outcome results come from the observation service. They are stored in the
 * runtime store and then published through the status publisher, and verification results follow
 * the same store-then-publish path. UpdateActionAwarenessAsync later folds everything stored for a
 * task into one awareness state and summary. Other helpers turn a Modify completion into a summary
 * and an optional outcome, gather candidate files for root-cause adjudication, and normalize
 * paths. The static regexes and keyword lists are case-insensitive phrase patterns for classifying
 * request text.
 */
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent;

public sealed partial class AgentOrchestrator : IAgentOrchestrator
{
    /// <summary>
    /// Builds the summary text and optional applied outcome for a Modify run. The outcome is
    /// withheld only when no file write happened.
    /// </summary>
    internal static (string Summary, AgentRunOutcome? Outcome) ModifyCompletion(
        string? modelSummary,
        IReadOnlyList<string> changedFiles,
        ValidationSummary? validation,
        bool? fileWritePerformed)
    {
        // The model summary is kept only when it is non-blank and at most 240 characters after
        // trimming. A 300-character summary therefore becomes an empty string rather than being
        // cut short.
        var summary = !string.IsNullOrWhiteSpace(modelSummary) && modelSummary.Trim().Length <= 240
            ? modelSummary.Trim()
            : string.Empty;

        // Only an explicit false suppresses the outcome. A null flag is treated like true, so the
        // run is reported as applied.
        if (fileWritePerformed == false)
        {
            return (summary, null);
        }

        // A single build check is added only when validation says the build ran. A null
        // BuildPassed is reported as "failed", not as unknown.
        var checks = validation?.BuildRan == true
            ? new[]
            {
                new AgentOutcomeCheck
                {
                    Kind = "build",
                    Result = validation.BuildPassed == true ? "passed" : "failed"
                }
            }
            : Array.Empty<AgentOutcomeCheck>();

        return (
            summary,
            new AgentRunOutcome
            {
                Applied = true,
                Files = [.. changedFiles],
                Checks = checks
            });
    }
    /// <summary>
    /// Returns null without calling the resolver when the proposed target is blank or when no
    /// relevant section refers to the same file. Otherwise it returns whatever the contradiction
    /// resolver decides.
    /// </summary>
    private async Task<string?> AdjudicateConcludedSiteAsync(
        AgentIntent intent,
        string proposedTarget,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(proposedTarget))
        {
            return null;
        }

        var relevantSections = intent.RelevantSections
            .Where(section => !string.IsNullOrWhiteSpace(section.Path))
            .ToArray();

        var proposedSection = relevantSections.FirstOrDefault(section =>
            Patching.RootCauseSiteResolver.RefersToSameFile(section.Path, proposedTarget));
        if (proposedSection is null)
        {
            return null;
        }

        var conclusionSites = intent.RootCauseSites
            .Where(site => !string.IsNullOrWhiteSpace(site))
            .ToArray();

        // The proposed target always comes first, with the content of its matching section. Each
        // concluded site follows with its own matching content, or null when no section matches
        // it.
        var candidates = new List<RootCauseCandidate>
        {
            new(proposedTarget, proposedSection.Content)
        };

        foreach (var site in conclusionSites)
        {
            var siteSection = relevantSections.FirstOrDefault(s =>
                Patching.RootCauseSiteResolver.RefersToSameFile(s.Path, site));
            candidates.Add(new RootCauseCandidate(site, siteSection?.Content));
        }

        // A blank Objective falls back to OriginalInput, and a null result of that becomes an
        // empty string below.
        var problemText = string.IsNullOrWhiteSpace(intent.Objective) ? intent.OriginalInput : intent.Objective;

        var decision = await _rootCauseContradictionResolver.AdjudicateAsync(
            problemText ?? string.Empty,
            conclusionSites,
            proposedTarget,
            candidates,
            cancellationToken).ConfigureAwait(false);

        return decision;
    }

    /// <summary>
    /// Any exception from the trace writer, including cancellation, is logged as a warning and
    /// swallowed, so a tracing failure never aborts the run.
    /// </summary>
    private async Task TraceCanonicalAsync(CanonicalTraceEntry entry, CancellationToken cancellationToken)
    {
        try
        {
            await _traceWriter.WriteCanonicalTraceAsync(entry, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Canonical trace emission failed. runId={RunId} stage={Stage}", entry.RunId, entry.Stage);
        }
    }


    /// <summary>
    /// Null or whitespace becomes an empty string. Otherwise backslashes become forward slashes and
    /// the path is trimmed, with case left as is, so "src\a.cs " becomes "src/a.cs".
    /// </summary>
    private static string NormalizePath(string? path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Replace('\\', '/').Trim();
    }

    /// <summary>
    /// Fix and Modify share ApplyPatch. Plan, Review and any unlisted value become Unknown.
    /// </summary>
    private static AgentActionType ToActionType(TaskType taskType)
    {
        return taskType switch
        {
            TaskType.Plan => AgentActionType.Unknown,
            TaskType.Generate => AgentActionType.Generate,
            TaskType.Fix => AgentActionType.ApplyPatch,
            TaskType.Modify => AgentActionType.ApplyPatch,
            TaskType.Validate => AgentActionType.Validate,
            TaskType.Review => AgentActionType.Unknown,
            _ => AgentActionType.Unknown
        };
    }

    /// <summary>
    /// The started result is stored before it is published, so the runtime store holds it even if
    /// publishing throws.
    /// </summary>
    private async Task RecordActionStartedAsync(
        string taskId,
        string actionId,
        AgentActionType actionType,
        string? targetPath,
        CancellationToken cancellationToken)
    {
        var result = _actionObservationService.CreateStarted(
            taskId,
            actionType,
            "AgentOrchestrator",
            targetPath: targetPath,
            actionId: actionId);

        _runtimeStore.RecordActionResult(taskId, result);
        await _statusPublisher.PublishActionResultAsync(result, cancellationToken);
    }

    /// <summary>
    /// Success needs both a valid validation report and a non-null execution result. Either one
    /// missing records a failure instead.
    /// </summary>
    private async Task RecordActionOutcomeAsync(
        string taskId,
        string actionId,
        AgentActionType actionType,
        string? targetPath,
        PatchApplyResult patchApply,
        ValidationReport validation,
        ExecutionEnvelope execution,
        int attempt,
        CancellationToken cancellationToken)
    {
        AgentActionExecutionResult result;
        if (validation.IsValid && execution.Result is not null)
        {
            result = _actionObservationService.CreateSucceeded(
                taskId,
                actionType,
                "AgentOrchestrator",
                "Action completed successfully.",
                targetPath,
                patchApply.ChangedFiles,
                actionId: actionId);
        }
        else
        {
            // A missing failure type defaults to the name of PatchValidationFailed. A missing
            // message falls back to the validation issues joined by "; ", so issues "a" and "b"
            // give "a; b", and no issues give an empty message.
            var failureType = execution.FailureType ?? Recovery.AgentFailureType.PatchValidationFailed.ToString();
            result = _actionObservationService.CreateFailed(
                taskId,
                actionType,
                "AgentOrchestrator",
                failureType,
                execution.FailureMessage ?? string.Join("; ", validation.Issues),
                targetPath,
                patchApply.ChangedFiles,
                actionId: actionId);
        }

        _runtimeStore.RecordActionResult(taskId, result);
        await _statusPublisher.PublishActionResultAsync(result, cancellationToken);
    }

    /// <summary>
    /// A successful run gets execution verification and an unsuccessful one gets structural
    /// verification. Either result is stored and then published.
    /// </summary>
    private async Task RecordVerificationOutcomeAsync(
        AgentResponse response,
        IReadOnlyList<string> changedFiles,
        string verificationType,
        bool success,
        CancellationToken cancellationToken)
    {
        var request = BuildVerificationRequest(response, changedFiles);
        var verificationResult = success
            ? await _actionVerificationEngine.VerifyExecutionAsync(request, cancellationToken)
            : await _actionVerificationEngine.VerifyStructuralAsync(request, cancellationToken);

        // A null TaskId is recorded under the empty-string key.
        _runtimeStore.RecordVerificationResult(response.TaskId ?? string.Empty, verificationResult);
        await _statusPublisher.PublishVerificationResultAsync(verificationResult, cancellationToken);
    }

    /// <summary>
    /// Rebuilds awareness from scratch on each call instead of updating it incrementally. When no
    /// runtime state exists for the task, nothing is updated or published.
    /// </summary>
    private async Task UpdateActionAwarenessAsync(string taskId, CancellationToken cancellationToken)
    {
        var state = _runtimeStore.Get(taskId);
        if (state is null)
        {
            return;
        }

        var actionResults = state.ActionResults;
        var verificationResults = state.VerificationResults;

        AgentActionAwarenessState? currentAwareness = null;
        // All action results are applied in stored order before any verification result. A
        // verification is therefore projected after every execution, however the two were
        // interleaved in time.
        foreach (var result in actionResults)
        {
            currentAwareness = _actionAwarenessProjector.ApplyExecution(currentAwareness, result);
        }

        foreach (var result in verificationResults)
        {
            currentAwareness = _actionAwarenessProjector.ApplyVerification(currentAwareness, result);
        }

        // The summary is built even when awareness is still null because the task has no results
        // yet.
        var summary = _actionAwarenessProjector.BuildSummary(currentAwareness);

        if (currentAwareness is not null)
        {
            // The state object is assigned directly and the store is also told through
            // UpdateAwarenessState. A null awareness leaves both unchanged.
            state.AwarenessState = currentAwareness;
            _runtimeStore.UpdateAwarenessState(taskId, currentAwareness);
        }

        await _statusPublisher.PublishActionAwarenessAsync(summary, cancellationToken);

        // The session engine is optional. The verified flag passed to it is true only when the
        // last verification status equals the Passed name, ignoring case.
        if (_sessionContextEngine is not null && !string.IsNullOrWhiteSpace(state.SessionId))
        {
            await _sessionContextEngine.UpdateActionAwarenessAsync(
                state.SessionId,
                currentAwareness,
                summary.SummaryText,
                summary.LastFailureType ?? string.Empty,
                string.Equals(summary.LastVerificationStatus, AgentVerificationStatus.Passed.ToString(), StringComparison.OrdinalIgnoreCase),
                summary.CompletedChanges,
                summary.RemainingIssues,
                cancellationToken);
        }
    }

    /// <summary>
    /// Bundles the task, target path and changed files for the verification engine, with a null
    /// TaskId mapped to an empty string.
    /// </summary>
    private static ActionVerificationRequest BuildVerificationRequest(
        AgentResponse response,
        IReadOnlyList<string> changedFiles)
    {
        return new ActionVerificationRequest
        {
            TaskId = response.TaskId ?? string.Empty,
            TargetPath = response.TargetPath,
            ChangedFiles = changedFiles
        };
    }

    private static readonly string[] UsageIntentKeywords = ["find usages", "usage search", "where is used", "who uses", "list usages"];
    private static readonly string[] DependencyIntentKeywords = ["dependency impact", "dependency discovery", "impact analysis", "impacted files"];
    private static readonly string[] DiagnosticsIntentKeywords = ["diagnostic summary", "list diagnostics", "show diagnostics"];
    /// <summary>
    /// Matches whole-word verbs that suggest producing something, such as "scaffold" in "scaffold a
    /// service".
    /// </summary>
    private static readonly Regex NewFileActionRegex = new(
        @"\b(create|write|save|generate|produce|output|document|add|introduce|implement|scaffold)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex ExplicitNewFileRegex = new(
        @"\b(new\s+file|file\s+(?:named|called))\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex NonRepoLearningIntentRegex = new(
        @"\b(explain|what is|what are|how does|how do|why|walk me through|concept|example|examples|sample|snippet|demo)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Has three alternatives: an @-mention, a token shaped like a file name with an extension and
    /// an optional drive prefix, or a phrase such as "current file". "fix Foo.cs" matches through
    /// the second alternative.
    /// </summary>
    private static readonly Regex ExplicitScopeReferenceRegex = new(
        @"(^|\s)@([^\s]+)|\b([A-Za-z]:)?[A-Za-z0-9_./\\-]+\.[A-Za-z0-9]+\b|\b(this file|current file|active file|opened file|that file|same file|selected code|selection|highlighted code|this snippet)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex InvestigationContinuationRegex = new(
        @"\b(continue|resume|go deeper|investigate further|further investigation|continue investigation|continue audit|resume audit|resume investigation|dig deeper|deeper investigation)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Anchored at the start, so "ok, continue" matches but "that's ok" does not.
    /// </summary>
    private static readonly Regex InvestigationAffirmationRegex = new(
        @"^\s*(yes|yep|yeah|sure|ok|okay|please|go ahead|do it|do that|sounds good)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Together with the expansion verbs below, this covers follow-ups that point back at an
    /// earlier document, such as "add more details to the same file".
    /// </summary>
    private static readonly Regex InvestigationReferentialFollowUpRegex = new(
        @"\b(document|file|same document|same file|these gaps|those gaps|as well|more details|implementation plan)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex InvestigationExpansionActionRegex = new(
        @"\b(update|add|include|append|extend|expand|detail|elaborate|plan|implement)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Case-insensitive like the others, but built without CultureInvariant.
    /// </summary>
    private static readonly Regex RunResumeContinuationRegex = new(
        @"\b(continue|keep going|carry on|resume|pick up|go on|proceed|finish it|keep building)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Normalizes, drops blanks and de-duplicates case-insensitively while keeping the first
    /// spelling, then takes the limit. For "A\b.cs", "a/B.cs", "c.cs" with take 2, the result is
    /// "A/b.cs", "c.cs", because the limit counts only distinct paths.
    /// </summary>
    internal static string[] NormalizeDistinctPaths(IEnumerable<string> paths, int take)
    {
        return paths
            .Select(NormalizePath)
            .OfType<string>()
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(take)
            .ToArray();
    }

    /// <summary>
    /// Names are compared ignoring case, so "Cargo.toml" and "Package.json" count. A name ending in
    /// .sln also counts, and otherwise only the .csproj, .fsproj and .vbproj extensions do.
    /// </summary>
    internal static bool IsProjectManifestPath(string path)
    {
        var fileName = Path.GetFileName(path);
        if (fileName.Equals("package.json", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("go.mod", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("cargo.toml", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("pom.xml", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("build.gradle", StringComparison.OrdinalIgnoreCase) ||
            fileName.EndsWith(".sln", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var extension = Path.GetExtension(path);
        return extension.Equals(".csproj", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".fsproj", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".vbproj", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank paths are skipped. Whether two normalized spellings count as duplicates depends on the
    /// comparer the caller gave the set.
    /// </summary>
    internal static void AddNormalizedPath(HashSet<string> paths, string? path)
    {
        var normalized = NormalizePath(path);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            paths.Add(normalized);
        }
    }

    private readonly record struct CapturedRequestSummary(string Id, string Text);

    private sealed record DiagnosticDiffSummary(
        string Classification,
        bool? BaselineBuildPassed,
        int BaselineDiagnosticsCount,
        int NewDiagnosticsCount,
        int PreExistingDiagnosticsCount,
        int DiagnosticsInChangedFilesCount);
}
