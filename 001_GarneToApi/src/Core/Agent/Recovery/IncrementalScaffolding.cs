/*
 * Records the outcome of an incremental scaffold run and turns it into text and a closing
 * completion card. The report holds the created files, the per-stage results, the final build's
 * repair report, an optional run check and an optional demo authentication contract. Summarize
 * puts a step and file count line ahead of the build's own summary and, when present, the run
 * check's summary. BuildCompletion sorts passed and failed checks, stages that made no files and
 * run-check outcomes into verified and open lists, then picks a verdict. Both only read the
 * report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Recovery;

public sealed record ScaffoldPlanStep(string Title, string Detail = null, ScaffoldStageComponent? Half = null);

public sealed record IncrementalScaffoldReport(
    IReadOnlyList<string> CreatedFiles, IReadOnlyList<ScaffoldStageResult> Stages,
    ScaffoldRepairReport FinalBuild, ScaffoldRunReport RunCheck = null,
    ScaffoldAuthenticationContract Authentication = null)
{
    /// <summary>
    /// Whether the finished product ends in a verifying build (and, when it was checked, a
    /// running one). An app that builds but will not start has not been delivered.
    /// </summary>
    public bool Succeeded => FinalBuild.Verification.AllPassed && (RunCheck == null || !RunCheck.Failed);

    public string Summarize()
    {
        var fileCount = CreatedFiles.Count;
        var lines = new StringBuilder();
        // Only the file count is pluralized here: 1 gives "1 file created", 3 gives "3 files
        // created".
        lines.Append($"Built the project in {Stages.Count} steps — {fileCount} file{(fileCount == 1 ? string.Empty : "s")} created.");
        lines.Append("\n\n");
        lines.Append(FinalBuild.Summarize());
        // A NotApplicable run check, or one with a blank summary, adds nothing, so no trailing
        // blank separator is written.
        if (RunCheck != null && RunCheck.Status != ScaffoldRunStatus.NotApplicable)
        {
            var runSummary = RunCheck.Summarize();
            if (!string.IsNullOrWhiteSpace(runSummary))
            {
                lines.Append("\n\n");
                lines.Append(runSummary);
            }
        }
        return lines.ToString();
    }

    /// <summary>
    /// The closing card's contract: every bullet traces to a known fact gathered during the build.
    /// Nothing is implied — "Verified" entries are checks the build actually passed, "Open" entries
    /// are known gaps. When the overall build did not pass (or any step produced no files) the
    /// verdict is "partial" or "unverified", never "verified", and the gaps say so explicitly.
    /// </summary>
    public NarrationCompletion BuildCompletion(IReadOnlyList<string> nextSteps = null)
    {
        var results = FinalBuild.Verification.Checks;
        var passed = results.Where(c => c.Status == ScaffoldCheckStatus.Passed).ToArray();
        var failed = results.Where(c => c.Status == ScaffoldCheckStatus.Failed).ToArray();
        var verified = new List<string>();
        var open = new List<string>();
        foreach (var check in passed)
            verified.Add($"{check.Label} passed");
        foreach (var check in failed)
        {
            // The first non-blank error is trimmed. One longer than 140 characters is cut to its
            // first 140, trailing whitespace is dropped and an ellipsis is added, so a
            // 200-character error shows as 140 characters plus "…".
            var detail = check.Errors.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e))?.Trim();
            open.Add(string.IsNullOrWhiteSpace(detail)
                ? $"{check.Label} still failing"
                : $"{check.Label} still failing: {(detail.Length > 140 ? detail[..140].TrimEnd() + "…" : detail)}");
        }
        // This covers an empty check list, or one where every check has some status other than
        // Passed or Failed.
        if (passed.Length == 0 && failed.Length == 0)
            open.Add("The build could not be verified (no build check determined for this project)");
        // A stage's stated reason for declining is preferred over the generic "not built" wording.
        foreach (var stage in Stages.Where(stage => stage.CreatedFiles.Count == 0))
            open.Add(!string.IsNullOrEmpty(stage.DeclinedBecause)
                ? $"\"{stage.StageName}\" was left for later — {stage.DeclinedBecause}"
                : $"\"{stage.StageName}\" produced no files — that part of the app was not built");
        if (RunCheck != null)
        {
            switch (RunCheck.Status)
            {
                // The guarded case takes runs that did not fail, so the plain Ran case below sees
                // only failed runs. Statuses other than these three add nothing here.
                case ScaffoldRunStatus.Ran when !RunCheck.Failed:
                    verified.Add("App starts and runs");
                    break;
                case ScaffoldRunStatus.Ran:
                    var crash = RunCheck.Failures.FirstOrDefault();
                    open.Add(crash == null ? "App built but did not run" : $"App built but did not run: {crash.What}");
                    break;
                case ScaffoldRunStatus.ToolUnavailable:
                    open.Add($"Runtime not verified — {RunCheck.DescribeMissingTool()} is not available here");
                    break;
            }
        }
        // The null-conditional check on Address also keeps this line from reading Succeeded on a
        // null RunCheck.
        if (!string.IsNullOrWhiteSpace(RunCheck?.Address) && RunCheck.Succeeded)
            verified.Add($"API answered on {RunCheck.Address}");
        var stageGap = Stages.Any(stage => stage.CreatedFiles.Count == 0);
        // A passing build with a good or absent run check and no empty stage gives "verified". A
        // passing build with a failed run or an empty stage gives "partial". Any build check not
        // passing gives "unverified".
        var verdict = Succeeded && !stageGap ? "verified"
            : FinalBuild.Verification.AllPassed ? "partial" : "unverified";
        var fileCount = CreatedFiles.Count;
        var changed = $"{fileCount} file{(fileCount == 1 ? string.Empty : "s")} created across {Stages.Count} step{(Stages.Count == 1 ? string.Empty : "s")}";
        // For example: "4 files created across 2 steps (1 automatic fix applied)".
        if (FinalBuild.RepairAttempts > 0)
            changed += $" ({FinalBuild.RepairAttempts} automatic fix{(FinalBuild.RepairAttempts == 1 ? string.Empty : "es")} applied)";
        return new NarrationCompletion
        {
            Verdict = verdict,
            Changed = changed,
            Verified = verified.Count > 0 ? verified : null,
            Open = open.Count > 0 ? open : null,
            Next = nextSteps is { Count: > 0 } ? nextSteps : null,
            DemoLogin = Authentication == null ? null : new NarrationDemoLogin
            {
                Username = Authentication.DemoUsername,
                Password = Authentication.DemoPassword,
                Note = "Local demo account; change or remove it before deployment.",
            },
        };
    }
}
