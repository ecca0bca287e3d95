/*
 * Turns a code review request into a risk summary. Analyze normalizes the scope, changed-file and
 * impact-recommended paths, then keeps only changed and impacted files that are in scope when a
 * scope is given. Four helpers append findings from validation errors, failing tests, diff size
 * and impact analysis to one shared list. That list is deduplicated, sorted by severity and then
 * file, capped at 120 entries, and passed with the file counts to ResolveRiskLevel to pick "high",
 * "medium" or "low". Paths are compared case-insensitively after NormalizePath, so "\src\A.cs" and
 * "src/a.cs" count as the same file.
 */
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class CodeReviewRiskAnalysisService : ICodeReviewRiskAnalysisService
{
    /// <summary>
    /// A single word-bounded hit in the intent text, such as "rename" or "public api", marks the
    /// change as contract-like in AddImpactFindings.
    /// </summary>
    private static readonly Regex ContractChangeRegex = new(
        @"\b(interface|contract|dto|request|response|public\s+api|endpoint|signature|rename)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly IImpactAnalysisService _impactAnalysisService;
    private readonly ILogger<CodeReviewRiskAnalysisService> _logger;

    public CodeReviewRiskAnalysisService(
        IImpactAnalysisService impactAnalysisService,
        ILogger<CodeReviewRiskAnalysisService> logger)
    {
        _impactAnalysisService = impactAnalysisService;
        _logger = logger;
    }

    public CodeReviewSummary Analyze(CodeReviewRequest request)
    {
        // An empty scope disables filtering: scopeSet.Count == 0 lets every changed and impacted
        // file through.
        var scopedFiles = request.Scope
            .Select(NormalizePath)
            .Where(file => !string.IsNullOrWhiteSpace(file))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var scopeSet = scopedFiles.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Example: scope ["src/A.cs"] and changed files ["\src\a.cs", "src/B.cs"] give
        // changedFiles ["src/a.cs"]; the first spelling seen is kept.
        var changedFiles = request.ChangedFiles
            .Select(NormalizePath)
            .Where(file => !string.IsNullOrWhiteSpace(file) && (scopeSet.Count == 0 || scopeSet.Contains(file)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Impact analysis runs only when the service asks for it. Otherwise impact is null and
        // impactedFiles is empty, and AddImpactFindings then acts only on the contract regex.
        var impact = _impactAnalysisService.RequiresImpactAnalysis(request.Intent)
            ? _impactAnalysisService.Analyze(request.Intent)
            : null;
        var impactedFiles = (impact?.RecommendedFiles ?? Array.Empty<string>())
            .Select(NormalizePath)
            .Where(file => !string.IsNullOrWhiteSpace(file) && (scopeSet.Count == 0 || scopeSet.Contains(file)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var findings = new List<CodeReviewFinding>(64);
        // Call order matters for ties: LINQ ordering is stable, so findings with equal severity
        // and file keep this insertion order before the 120 cap is applied.
        AddValidationFindings(request.Validation, scopeSet, findings);
        AddTestFindings(request.Tests, scopeSet, findings);
        AddDiffFindings(request.Diff, changedFiles, findings);
        AddImpactFindings(request.Intent, changedFiles, impactedFiles, impact, findings);

        // The dedup key is normalized file, severity and message, compared case-insensitively, and
        // the first occurrence wins. Sorting before Take(120) keeps high findings when the list is
        // long; unrecognized severities rank 0 and sort last.
        var normalizedFindings = findings
            .Where(finding => !string.IsNullOrWhiteSpace(finding.File) && !string.IsNullOrWhiteSpace(finding.Message))
            .DistinctBy(finding => $"{NormalizePath(finding.File)}|{finding.Severity}|{finding.Message}", StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(finding => SeverityRank(finding.Severity))
            .ThenBy(finding => finding.File, StringComparer.OrdinalIgnoreCase)
            .Take(120)
            .ToList();

        // The counts are taken after scope filtering, so files outside the scope do not raise the
        // risk level.
        var riskLevel = ResolveRiskLevel(normalizedFindings, changedFiles.Length, impactedFiles.Length);
        _logger.LogInformation(
            "Code review analysis completed. riskLevel={RiskLevel} findings={FindingsCount} scopeFiles={ScopeFiles} changedFiles={ChangedFiles} impactedFiles={ImpactedFiles}",
            riskLevel,
            normalizedFindings.Count,
            scopedFiles.Length,
            changedFiles.Length,
            impactedFiles.Length);

        return new CodeReviewSummary
        {
            RiskLevel = riskLevel,
            Findings = normalizedFindings,
            Scope = scopedFiles,
            ChangedFiles = changedFiles,
            ImpactedFiles = impactedFiles,
        };
    }

    /// <summary>
    /// Errors are capped at 80 before the scope check. With a non-empty scope, an error with no
    /// file is skipped, because scopedFiles never contains an empty path. With no scope, it is
    /// reported under "&lt;unknown&gt;".
    /// </summary>
    private static void AddValidationFindings(
        ValidationSummary? validation,
        IReadOnlySet<string> scopeSet,
        ICollection<CodeReviewFinding> findings)
    {
        if (validation is null)
        {
            return;
        }

        foreach (var error in validation.Errors.Take(80))
        {
            var normalizedFile = NormalizePath(error.File);
            if (scopeSet.Count > 0 && !scopeSet.Contains(normalizedFile))
            {
                continue;
            }

            var message = string.IsNullOrWhiteSpace(error.Code)
                ? error.Message
                : $"{error.Code}: {error.Message}";
            findings.Add(new CodeReviewFinding
            {
                File = string.IsNullOrWhiteSpace(normalizedFile) ? "<unknown>" : normalizedFile,
                Severity = "high",
                Message = message,
            });
        }
    }

    private static void AddTestFindings(
        TestSummary? tests,
        IReadOnlySet<string> scopeSet,
        ICollection<CodeReviewFinding> findings)
    {
        // A successful test summary yields nothing, even if it still lists failures.
        if (tests is null || tests.Success)
        {
            return;
        }

        foreach (var failure in tests.Failures.Take(60))
        {
            var normalizedFile = NormalizePath(failure.File);
            // Unlike validation errors, failures with no file survive a non-empty scope and are
            // labelled "<test>".
            if (scopeSet.Count > 0 && !string.IsNullOrWhiteSpace(normalizedFile) && !scopeSet.Contains(normalizedFile))
            {
                continue;
            }

            findings.Add(new CodeReviewFinding
            {
                File = string.IsNullOrWhiteSpace(normalizedFile) ? "<test>" : normalizedFile,
                Severity = "high",
                Message = $"{failure.TestName}: {failure.Message}",
            });
        }
    }

    private static void AddDiffFindings(
        string? diff,
        IReadOnlyList<string> changedFiles,
        ICollection<CodeReviewFinding> findings)
    {
        // Without a diff, each changed file gets one medium finding. With no changed files as
        // well, nothing is added.
        if (string.IsNullOrWhiteSpace(diff))
        {
            if (changedFiles.Count > 0)
            {
                foreach (var file in changedFiles)
                {
                    findings.Add(new CodeReviewFinding
                    {
                        File = file,
                        Severity = "medium",
                        Message = "No unified diff artifact was provided for this changed file; review confidence is reduced.",
                    });
                }
            }

            return;
        }

        // CRLF is collapsed to LF so each line is tested from its first character.
        var diffLines = diff.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        // Any line starting with '+' or '-' is counted, including "+++" and "---" header lines.
        // Above 220 the finding is high, from 81 to 220 it is medium, and at 80 or below nothing
        // is added.
        var changedLineCount = diffLines.Count(line => line.StartsWith('+') || line.StartsWith('-'));
        if (changedLineCount > 220)
        {
            // DefaultIfEmpty yields one "<scope>" finding when no changed files remain. Example:
            // 100 changed lines across 2 files give two medium findings.
            foreach (var file in changedFiles.DefaultIfEmpty("<scope>"))
            {
                findings.Add(new CodeReviewFinding
                {
                    File = file,
                    Severity = "high",
                    Message = $"Large change set detected ({changedLineCount} changed lines). Regression risk is elevated.",
                });
            }
        }
        else if (changedLineCount > 80)
        {
            foreach (var file in changedFiles.DefaultIfEmpty("<scope>"))
            {
                findings.Add(new CodeReviewFinding
                {
                    File = file,
                    Severity = "medium",
                    Message = $"Moderate change set detected ({changedLineCount} changed lines).",
                });
            }
        }
    }

    private static void AddImpactFindings(
        AgentIntent intent,
        IReadOnlyList<string> changedFiles,
        IReadOnlyList<string> impactedFiles,
        ImpactAnalysisResult? impact,
        ICollection<CodeReviewFinding> findings)
    {
        // Impact findings need at least one changed file, because every finding is attached to
        // changedFiles[0].
        if (changedFiles.Count == 0)
        {
            return;
        }

        var intentText = intent.Objective + "\n" + intent.OriginalInput;
        var contractLikeChange = ContractChangeRegex.IsMatch(intentText);
        // Continues only if the intent reads as contract-like or impact analysis actually ran.
        if (!contractLikeChange && impact is null)
        {
            return;
        }

        if (impactedFiles.Count > 0)
        {
            // Example: 3 impacted files give a medium "Change impacts 3 additional scoped
            // file(s)." finding; 6 or more give high.
            var severity = impactedFiles.Count >= 6 ? "high" : "medium";
            var message = impactedFiles.Count >= 6
                ? $"Change has broad downstream impact across {impactedFiles.Count} scoped files."
                : $"Change impacts {impactedFiles.Count} additional scoped file(s).";
            findings.Add(new CodeReviewFinding
            {
                File = changedFiles[0],
                Severity = severity,
                Message = message,
            });
        }

        // A contract-like intent with no impacted files gets a medium reminder instead of an
        // impact count.
        if (contractLikeChange && impactedFiles.Count == 0)
        {
            findings.Add(new CodeReviewFinding
            {
                File = changedFiles[0],
                Severity = "medium",
                Message = "Contract/API-like change detected; verify that all downstream usages in scope are updated.",
            });
        }
    }

    /// <summary>
    /// Any high finding wins first. Next, 8 or more impacted files or 12 or more changed files give
    /// high. A medium finding, 3 or more impacted files or 5 or more changed files give medium.
    /// Example: no findings and 5 changed files give "medium".
    /// </summary>
    private static string ResolveRiskLevel(
        IReadOnlyList<CodeReviewFinding> findings,
        int changedFiles,
        int impactedFiles)
    {
        if (findings.Any(finding => string.Equals(finding.Severity, "high", StringComparison.OrdinalIgnoreCase)))
        {
            return "high";
        }

        if (impactedFiles >= 8 || changedFiles >= 12)
        {
            return "high";
        }

        if (findings.Any(finding => string.Equals(finding.Severity, "medium", StringComparison.OrdinalIgnoreCase))
            || impactedFiles >= 3
            || changedFiles >= 5)
        {
            return "medium";
        }

        return "low";
    }

    /// <summary>
    /// Trimmed and lowercased before matching, so " HIGH" ranks 3; anything unrecognized ranks 0.
    /// </summary>
    private static int SeverityRank(string severity)
        => severity.Trim().ToLowerInvariant() switch
        {
            "high" => 3,
            "medium" => 2,
            "low" => 1,
            _ => 0,
        };

    /// <summary>
    /// Null or blank becomes empty. Otherwise the path is trimmed, backslashes become slashes and
    /// leading slashes are stripped; case is left alone because callers compare with
    /// OrdinalIgnoreCase.
    /// </summary>
    private static string NormalizePath(string path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().Replace('\\', '/').TrimStart('/');
    }
}
