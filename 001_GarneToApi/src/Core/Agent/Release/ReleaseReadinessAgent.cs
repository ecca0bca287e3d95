/*
 * Checks whether a release may go ahead. Evaluate runs a fixed series of checks on one request
 * (build, tests, a secret scan of the diff summary, file scope, changelog or notes, and risk
 * approval), and each failed check adds one readable issue string. The release is ready only when
 * no issue was added. A risk summary is built afterwards and reused in both the final summary and
 * the markdown pull request body. The injected SecretScanner is the only state the agent holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarneTo.Api.Enterprise.Security;

namespace GarneTo.Api.Core.Agent.Release;

public sealed class ReleaseReadinessAgentRequest
{
    public bool BuildPassed { get; init; }
    public bool TestsPassed { get; init; }
    public bool ChangelogUpdated { get; init; }
    public bool ApprovalGranted { get; init; }
    public string DiffSummary { get; init; } = string.Empty;
    public IReadOnlyList<string> ChangedFiles { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Entries are matched as case-insensitive prefixes of changed paths, and an empty list turns
    /// the scope check off entirely.
    /// </summary>
    public IReadOnlyList<string> AllowedFiles { get; init; } = Array.Empty<string>();
    public string ReleaseNotes { get; init; } = string.Empty;
    public string MigrationWarning { get; init; } = string.Empty;
    /// <summary>
    /// Only "high" and "critical" (any casing) count as risky, so the default "low" and any other
    /// value do not.
    /// </summary>
    public string RiskLevel { get; init; } = "low";
}

public sealed record ReleaseReadinessAgentResult(
    bool Ready,
    bool RequiresApproval,
    IReadOnlyList<string> BlockingIssues,
    string RiskSummary,
    string FinalSummary,
    string PullRequestBody);

public sealed class ReleaseReadinessAgent
{
    private readonly SecretScanner _secretScanner;

    public ReleaseReadinessAgent(SecretScanner secretScanner)
    {
        _secretScanner = secretScanner;
    }

    public ReleaseReadinessAgentResult Evaluate(ReleaseReadinessAgentRequest request)
    {
        var issues = new List<string>();

        if (!request.BuildPassed)
        {
            issues.Add("Build has not passed.");
        }

        if (!request.TestsPassed)
        {
            issues.Add("Tests have not passed.");
        }

        // Only DiffSummary is scanned, and any number of matches adds the same single issue.
        var secrets = _secretScanner.Scan(request.DiffSummary);
        if (secrets.Count > 0)
        {
            issues.Add("Potential secret exposure detected in release diff summary.");
        }

        var unintendedFiles = FindUnintendedFiles(request);
        if (unintendedFiles.Count > 0)
        {
            issues.Add($"Unintended file changes detected: {string.Join(", ", unintendedFiles)}.");
        }

        // Either the changelog flag or non-blank release notes is enough to satisfy this check.
        if (!request.ChangelogUpdated && string.IsNullOrWhiteSpace(request.ReleaseNotes))
        {
            issues.Add("Changelog or release notes are missing.");
        }

        // A non-blank migration warning makes the release risky even when RiskLevel is "low".
        var risky = IsRisky(request.RiskLevel) || !string.IsNullOrWhiteSpace(request.MigrationWarning);
        // Granting approval clears this issue without lowering the risk, so the risk summary still
        // reports the level as given.
        var requiresApproval = risky && !request.ApprovalGranted;
        if (requiresApproval)
        {
            issues.Add("Risky changes require explicit approval before release.");
        }

        var riskSummary = BuildRiskSummary(request, unintendedFiles, risky);
        var ready = issues.Count == 0;
        return new ReleaseReadinessAgentResult(
            ready,
            requiresApproval,
            issues,
            riskSummary,
            BuildFinalSummary(ready, issues, riskSummary),
            BuildPullRequestBody(request, riskSummary));
    }

    /// <summary>
    /// Example: with AllowedFiles ["src/"], the changed files "src/a.cs" and "docs/x.md" yield
    /// ["docs/x.md"]; changed files keep their original order.
    /// </summary>
    private static IReadOnlyList<string> FindUnintendedFiles(ReleaseReadinessAgentRequest request)
    {
        if (request.AllowedFiles.Count == 0)
        {
            return Array.Empty<string>();
        }

        return request.ChangedFiles
            .Where(file => !request.AllowedFiles.Any(allowed => file.StartsWith(allowed, StringComparison.OrdinalIgnoreCase) || string.Equals(file, allowed, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    private static bool IsRisky(string riskLevel)
        => riskLevel.Equals("high", StringComparison.OrdinalIgnoreCase)
            || riskLevel.Equals("critical", StringComparison.OrdinalIgnoreCase);

    private static string BuildRiskSummary(
        ReleaseReadinessAgentRequest request,
        IReadOnlyList<string> unintendedFiles,
        bool risky)
    {
        var migration = string.IsNullOrWhiteSpace(request.MigrationWarning)
            ? "No migration warning."
            : request.MigrationWarning.Trim();
        var scope = unintendedFiles.Count == 0
            ? "Changed files are within intended scope."
            : $"Out-of-scope files: {string.Join(", ", unintendedFiles)}.";

        // RiskLevel is echoed as supplied, e.g. "Risk level: high. Run migration first. Changed
        // files are within intended scope."
        return $"Risk level: {request.RiskLevel}. {migration} {scope}";
    }

    private static string BuildFinalSummary(bool ready, IReadOnlyList<string> issues, string riskSummary)
    {
        // The blocked message gives the count, not the text, of the issues; callers read
        // BlockingIssues for details.
        return ready
            ? $"Release readiness passed. {riskSummary}"
            : $"Release readiness blocked with {issues.Count} issue(s). {riskSummary}";
    }

    private static string BuildPullRequestBody(ReleaseReadinessAgentRequest request, string riskSummary)
    {
        var changedFiles = request.ChangedFiles.Count == 0
            ? "- No changed files reported."
            : string.Join(Environment.NewLine, request.ChangedFiles.Select(file => $"- {file}"));
        var release = string.IsNullOrWhiteSpace(request.ReleaseNotes)
            ? "No release notes supplied."
            : request.ReleaseNotes.Trim();

        // This is a raw interpolated string, so the closing quotes' indentation is stripped from
        // every line. DiffSummary is inserted as given, and the booleans render as True or False.
        return $"""
            ## Summary
            {request.DiffSummary}

            ## Release Notes
            {release}

            ## Validation
            - Build passed: {request.BuildPassed}
            - Tests passed: {request.TestsPassed}

            ## Risk Summary
            {riskSummary}

            ## Changed Files
            {changedFiles}
            """;
    }
}
