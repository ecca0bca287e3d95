/*
 * Turns one agent run's request and response into three review artifacts: a PR summary, a reviewer
 * summary and a per-file review-mode output. Generate calls static builders in a fixed order, and
 * the changed-file list feeds the per-file explanations. Those explanations then decide whether
 * the follow-up checks and risk areas mention downstream consumers. Paths are normalized to
 * forward slashes and compared case-insensitively, so "src\A.cs" and "SRC/a.cs" count as one file.
 */
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class PrReviewSummaryService : IPrReviewSummaryService
{
    private readonly ILogger<PrReviewSummaryService> _logger;

    public PrReviewSummaryService(ILogger<PrReviewSummaryService> logger)
    {
        _logger = logger;
    }

    public PrReviewSummaryResult Generate(PrReviewSummaryRequest request)
    {
        // A null response is treated as an empty one; the collectors below that read
        // request.Response directly also tolerate a null response.
        var response = request.Response ?? new AgentResponse();
        // An error-typed response skips every builder and returns a newly constructed result, so
        // nothing is summarized from a failed run.
        if (string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase))
        {
            return new PrReviewSummaryResult();
        }

        var filesChanged = CollectFilesChanged(request);
        var keyChanges = BuildKeyChanges(response);
        var risks = BuildRisks(response);
        var impactedTests = CollectImpactedTests(response);
        // Explanations must be built before the follow-up checks and risk areas, because both scan
        // the explanation text for downstream impact.
        var explanations = BuildFileExplanations(request, filesChanged);
        var followUpChecks = BuildFollowUpChecks(response, explanations, filesChanged);
        var riskAreas = BuildRiskAreas(response, explanations);
        var validationSummary = BuildValidationSummary(response.Validation);
        // request.Intent is dereferenced here and in BuildFileExplanations without a null check,
        // so callers must supply it.
        var intent = BuildIntent(request.Intent.Objective, request.Intent.OriginalInput);
        var reviewerSummary = BuildReviewerSummary(filesChanged, riskAreas, response);

        _logger.LogInformation(
            "Generated PR/review summary artifacts. filesChanged={FilesChangedCount} risks={RiskCount} impactedTests={ImpactedTestsCount}",
            filesChanged.Count,
            risks.Count,
            impactedTests.Count);

        // The same filesChanged list appears in both summaries, and followUpChecks doubles as the
        // reviewer's suggested focus.
        return new PrReviewSummaryResult
        {
            PrSummary = new AgentPrSummary
            {
                Intent = intent,
                FilesChanged = filesChanged,
                KeyChanges = keyChanges,
                Risks = risks,
                ValidationResults = validationSummary,
                ImpactedTests = impactedTests
            },
            ReviewerSummary = new AgentReviewerSummary
            {
                Summary = reviewerSummary,
                FilesChanged = filesChanged,
                RiskAreas = riskAreas,
                SuggestedReviewFocus = followUpChecks
            },
            ReviewModeOutput = new AgentReviewModeOutput
            {
                FileExplanations = explanations,
                FollowUpChecks = followUpChecks
            }
        };
    }

    /// <summary>
    /// A non-blank objective wins over the original input. For example, a 300-character objective
    /// is trimmed, cut to its first 220 characters and given "..." for 223 in all.
    /// </summary>
    private static string BuildIntent(string objective, string originalInput)
    {
        var text = !string.IsNullOrWhiteSpace(objective)
            ? objective
            : originalInput;

        if (string.IsNullOrWhiteSpace(text))
        {
            return "No explicit intent was provided.";
        }

        text = text.Trim();
        return text.Length <= 220 ? text : text[..220] + "...";
    }

    /// <summary>
    /// Merges explicitly changed files with the target paths of results that actually changed
    /// something. Scope files are used only when both of those sources yield nothing. Blank paths
    /// are dropped by AddPath.
    /// </summary>
    private static IReadOnlyList<string> CollectFilesChanged(PrReviewSummaryRequest request)
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in request.ChangedFiles)
        {
            AddPath(files, path);
        }

        foreach (var result in request.Response?.Results ?? Array.Empty<PlanStepResult>())
        {
            if (result.NoChangesDetected)
            {
                continue;
            }

            AddPath(files, result.TargetPath);
        }

        // For example, no ChangedFiles and only no-change results, with ScopeFiles ["a.cs"], gives
        // ["a.cs"].
        if (files.Count == 0)
        {
            foreach (var path in request.ScopeFiles)
            {
                AddPath(files, path);
            }
        }

        return files.ToArray();
    }

    /// <summary>
    /// Falls back in order: result descriptions, then step descriptions, then the whole response
    /// content, then an empty list. Each list level is trimmed, deduplicated case-insensitively and
    /// capped at eight.
    /// </summary>
    private static IReadOnlyList<string> BuildKeyChanges(AgentResponse response)
    {
        var results = response.Results?
            .Where(result => !result.NoChangesDetected && !string.IsNullOrWhiteSpace(result.Description))
            .Select(result => result.Description.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToArray();

        if (results is { Length: > 0 })
        {
            return results;
        }

        var steps = response.Steps?
            .Where(step => !string.IsNullOrWhiteSpace(step.Description))
            .Select(step => step.Description.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToArray();

        if (steps is { Length: > 0 })
        {
            return steps;
        }

        return string.IsNullOrWhiteSpace(response.Content)
            ? Array.Empty<string>()
            : [response.Content.Trim()];
    }

    /// <summary>
    /// Formats review findings as "severity: message", then adds validation and test failure
    /// counts. A placeholder line keeps the list from ever being empty.
    /// </summary>
    private static IReadOnlyList<string> BuildRisks(AgentResponse response)
    {
        var risks = new List<string>();

        if (response.Review is not null)
        {
            // Take(6) runs before the blank-message filter, so fewer than six findings may appear
            // even when more exist.
            foreach (var finding in response.Review.Findings.Take(6))
            {
                // For example, Severity " High " and Message "x" become "high: x", and a blank
                // severity becomes "info".
                var severity = string.IsNullOrWhiteSpace(finding.Severity) ? "info" : finding.Severity.Trim().ToLowerInvariant();
                if (!string.IsNullOrWhiteSpace(finding.Message))
                {
                    risks.Add($"{severity}: {finding.Message.Trim()}");
                }
            }
        }

        if (response.Validation is { Success: false } validation)
        {
            risks.Add($"validation: {validation.Errors.Count} diagnostic(s) remain.");
        }

        if (response.Tests is { Success: false } tests)
        {
            risks.Add($"tests: {tests.Failures.Count} failure(s) remain.");
        }

        if (risks.Count == 0)
        {
            risks.Add("No critical risk signals were detected in the bounded scope.");
        }

        return risks.Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToArray();
    }

    /// <summary>
    /// Takes the union of impacted tests from test-impact analysis and from the test run,
    /// normalized like paths.
    /// </summary>
    private static IReadOnlyList<string> CollectImpactedTests(AgentResponse response)
    {
        var tests = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var test in response.TestImpact?.ImpactedTests ?? Array.Empty<string>())
        {
            AddPath(tests, test);
        }

        foreach (var test in response.Tests?.ImpactedTests ?? Array.Empty<string>())
        {
            AddPath(tests, test);
        }

        return tests.ToArray();
    }

    private static IReadOnlyList<AgentTouchedFileExplanation> BuildFileExplanations(
        PrReviewSummaryRequest request,
        IReadOnlyList<string> filesChanged)
    {
        // Maps each normalized file to its first non-blank dependency reasoning, or to an empty
        // string. A missing DependencyImpact gives an empty map.
        var reasoningLookup = request.Intent.DependencyImpact?.Reasoning
            .Where(reason => !string.IsNullOrWhiteSpace(reason.File))
            .GroupBy(reason => NormalizePath(reason.File), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Select(reason => reason.Reason).FirstOrDefault(reason => !string.IsNullOrWhiteSpace(reason))
                    ?? string.Empty,
                StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Maps each step target to its first non-blank step description, so a file's explanation
        // can fall back to what its step said.
        var stepLookup = (request.Response?.Steps ?? Array.Empty<PlanStep>())
            .Where(step => !string.IsNullOrWhiteSpace(step.TargetPath))
            .GroupBy(step => NormalizePath(step.TargetPath), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Select(step => step.Description).FirstOrDefault(desc => !string.IsNullOrWhiteSpace(desc))
                    ?? string.Empty,
                StringComparer.OrdinalIgnoreCase);

        // Files recommended by impact analysis are the ones flagged as having dependent consumers.
        var downstreamSet = (request.Intent.ImpactAnalysis?.RecommendedFiles
                .Select(NormalizePath)
                .Where(value => !string.IsNullOrWhiteSpace(value))
            ?? Array.Empty<string>())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var explanations = new List<AgentTouchedFileExplanation>(filesChanged.Count);
        foreach (var filePath in filesChanged)
        {
            var normalized = NormalizePath(filePath);
            // The reason is taken by priority: dependency reasoning, then step description, then a
            // generic sentence.
            var why = reasoningLookup.TryGetValue(normalized, out var reason) && !string.IsNullOrWhiteSpace(reason)
                ? reason.Trim()
                : stepLookup.TryGetValue(normalized, out var stepReason) && !string.IsNullOrWhiteSpace(stepReason)
                    ? stepReason.Trim()
                    : "Selected by scoped execution to satisfy the requested intent.";

            var downstreamImpact = downstreamSet.Contains(normalized)
                ? "Likely affects dependent consumers/usages; verify call sites and interfaces in related files."
                : "Likely localized impact; verify adjacent logic and nearby tests.";

            explanations.Add(new AgentTouchedFileExplanation
            {
                File = normalized,
                WhyTouched = why,
                LikelyDownstreamImpact = downstreamImpact
            });
        }

        return explanations;
    }

    /// <summary>
    /// Always emits a validation check and a test check, whether or not each ran or passed. It adds
    /// a downstream check when any file has dependent consumers and a consistency check when more
    /// than one file changed.
    /// </summary>
    private static IReadOnlyList<string> BuildFollowUpChecks(
        AgentResponse response,
        IReadOnlyList<AgentTouchedFileExplanation> explanations,
        IReadOnlyList<string> filesChanged)
    {
        var checks = new List<string>();

        if (response.Validation is not null)
        {
            checks.Add(response.Validation.Success
                ? "Re-run build/lint in the same scope to confirm no regressions."
                : "Address remaining validation diagnostics in changed files first.");
        }
        else
        {
            checks.Add("Run build/lint checks for changed files.");
        }

        if (response.Tests is not null)
        {
            checks.Add(response.Tests.Success
                ? "Re-run targeted tests around touched files."
                : "Fix failing targeted tests before broadening scope.");
        }
        else
        {
            checks.Add("Run targeted tests for impacted files.");
        }

        // This matches the wording of the downstream message built in BuildFileExplanations.
        // Rewording that message silently disables this check and the one in BuildRiskAreas.
        if (explanations.Any(explanation => explanation.LikelyDownstreamImpact.Contains("dependent consumers", StringComparison.OrdinalIgnoreCase)))
        {
            checks.Add("Review downstream consumers for signature/contract compatibility.");
        }

        if (filesChanged.Count > 1)
        {
            checks.Add("Review multi-file consistency and ensure related updates were kept in safe execution order.");
        }

        return checks.Distinct(StringComparer.OrdinalIgnoreCase).Take(6).ToArray();
    }

    /// <summary>
    /// Lists risk headlines from review level, failing validation, failing tests and downstream
    /// impact, with a placeholder when none apply. It is capped at six and not deduplicated.
    /// </summary>
    private static IReadOnlyList<string> BuildRiskAreas(
        AgentResponse response,
        IReadOnlyList<AgentTouchedFileExplanation> explanations)
    {
        var risks = new List<string>();

        if (!string.IsNullOrWhiteSpace(response.Review?.RiskLevel))
        {
            // The risk level is lowercased but not trimmed, unlike finding severities in
            // BuildRisks.
            risks.Add("Review risk level: " + response.Review.RiskLevel.ToLowerInvariant());
        }

        if (response.Validation is { Success: false })
        {
            risks.Add("Validation diagnostics still failing.");
        }

        if (response.Tests is { Success: false })
        {
            risks.Add("Targeted tests failing.");
        }

        if (explanations.Any(explanation => explanation.LikelyDownstreamImpact.Contains("dependent consumers", StringComparison.OrdinalIgnoreCase)))
        {
            risks.Add("Downstream consumer impact likely.");
        }

        if (risks.Count == 0)
        {
            risks.Add("No high-risk indicators detected in bounded scope.");
        }

        return risks.Take(6).ToArray();
    }

    /// <summary>
    /// There are three outcomes: "Not run." without validation, "Passed.", or a failure with its
    /// error count.
    /// </summary>
    private static string BuildValidationSummary(ValidationSummary? validation)
    {
        if (validation is null)
        {
            return "Not run.";
        }

        return validation.Success
            ? "Passed."
            : $"Failed with {validation.Errors.Count} diagnostic(s).";
    }

    /// <summary>
    /// For example, 3 files with RiskLevel "Medium" give "Changed 3 file(s). Risk level: medium.
    /// Focus on Review risk level: medium."
    /// </summary>
    private static string BuildReviewerSummary(
        IReadOnlyList<string> filesChanged,
        IReadOnlyList<string> riskAreas,
        AgentResponse response)
    {
        var riskLevel = response.Review?.RiskLevel?.ToLowerInvariant() ?? "unknown";
        return $"Changed {filesChanged.Count} file(s). Risk level: {riskLevel}. Focus on {riskAreas.FirstOrDefault() ?? "bounded scope consistency"}.";
    }

    private static void AddPath(HashSet<string> files, string? path)
    {
        var normalized = NormalizePath(path);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            files.Add(normalized);
        }
    }

    /// <summary>
    /// Swaps backslashes for slashes and trims, and a null or blank path becomes empty. For
    /// example, "  src\A.cs " becomes "src/A.cs".
    /// </summary>
    private static string NormalizePath(string? path)
        => string.IsNullOrWhiteSpace(path) ? string.Empty : path.Replace('\\', '/').Trim();
}
