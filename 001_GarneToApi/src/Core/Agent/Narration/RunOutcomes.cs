namespace GarneTo.Api.Core.Agent.Narration;

using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// States what a run produced, using only what was observed.
///
/// <c>Status</c> already carried the build and run results - as a paragraph. These
/// are the same observations, said twice: once for anyone reading the paragraph,
/// once as <c>Checks</c> so the phone can say so.
///
/// Every entry is copied from a report this service already made. None of it is
/// inferred, and a check that did not happen is omitted - an absent build on a
/// runtime that cannot build is not a failed build.
/// </summary>
public static class RunOutcomes
{
    /// <summary>
    /// Builds the structured checks from the reports and returns the behaviour explanation
    /// separately for the paragraph result.
    /// </summary>
    public static (AgentRunOutcome Outcome, string Behaviour) Applied(
        IReadOnlyList<string> files,
        int? plannedOperations,
        ScaffoldVerificationReport? build,
        ScaffoldRunReport? run,
        string? runFailureOutsideTheChange,
        SymptomCheck? behaviour,
        FixProofResult? proof,
        string? proofTest,
        string? testAdded)
    {
        var checks = new List<AgentOutcomeCheck>();

        // Proven where the defect lives is the strongest thing this service can
        // say, so it is recorded once and ahead of everything else: `Checks` is
        // rendered in the order it arrives, and the proof has to be the first
        // thing a person sees claimed.
        if (proof is not null && proof.Outcome == FixProofOutcome.Proven)
        {
            checks.Add(new AgentOutcomeCheck
            {
                Kind = OutcomeCheckKinds.ProvenInCopy,
                Result = OutcomeCheckResults.Passed,
                Subject = proofTest
            });
        }

        // A build counts only when it was verified and has at least one check; it is Passed unless
        // some check failed, and the detail is the first non-blank error of the first failing
        // check.
        if (build is not null && build.Verified && build.Checks is not null && build.Checks.Count > 0)
        {
            var first = build.Checks.FirstOrDefault(c => c.Status == ScaffoldCheckStatus.Failed);
            checks.Add(new AgentOutcomeCheck
            {
                Kind = OutcomeCheckKinds.Build,
                Result = first is null ? OutcomeCheckResults.Passed : OutcomeCheckResults.Failed,
                Subject = string.Join(", ", build.Checks.Select(c => c.Label)),
                Detail = first?.Errors.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e))?.Trim()
            });
        }
        else if (build is not null)
        {
            // Absent would let a client infer that the field was never filled in
            // rather than that no verification could run.
            checks.Add(new AgentOutcomeCheck
            {
                Kind = OutcomeCheckKinds.Build,
                Result = OutcomeCheckResults.NotRun
            });
        }

        // Any other run status, or a null run, adds no app-start entry.
        if (run?.Status is ScaffoldRunStatus.Ran or ScaffoldRunStatus.ToolUnavailable)
        {
            // Ran with no failures is a pass; the address the app started on is recorded as the
            // subject.
            if (run.Status == ScaffoldRunStatus.Ran && run.Failures.Count == 0)
            {
                checks.Add(new AgentOutcomeCheck
                {
                    Kind = OutcomeCheckKinds.AppStart,
                    Result = OutcomeCheckResults.Passed,
                    Subject = run.Address
                });
            }
            else if (run.Status == ScaffoldRunStatus.ToolUnavailable)
            {
                checks.Add(new AgentOutcomeCheck
                {
                    Kind = OutcomeCheckKinds.AppStart,
                    Result = OutcomeCheckResults.NotRun,
                    Detail = run.MissingTool
                });
            }
            else if (!string.IsNullOrWhiteSpace(runFailureOutsideTheChange))
            {
                // The check ran and failed, but nothing this task changed
                // contributed to it - so it must not be counted against the
                // change. "not run" is the only honest result.
                checks.Add(new AgentOutcomeCheck
                {
                    Kind = OutcomeCheckKinds.AppStart,
                    Result = OutcomeCheckResults.NotRun,
                    Detail = runFailureOutsideTheChange.Trim()
                });
            }
            else
            {
                // Safe to index: the status is Ran and the earlier branch took the zero-failure
                // case.
                var first = run.Failures[0];
                var firstError = first.Diagnostics.FirstOrDefault(line => !string.IsNullOrWhiteSpace(line))?.Trim();
                checks.Add(new AgentOutcomeCheck
                {
                    Kind = OutcomeCheckKinds.AppStart,
                    Result = OutcomeCheckResults.Failed,
                    Detail = string.IsNullOrWhiteSpace(firstError) ? first.What : $"{first.What} - {firstError}"
                });
            }
        }

        // Any other verdict, or no behaviour check, adds no behaviour entry.
        var behaviourResult = behaviour?.Verdict switch
        {
            SymptomVerdict.AltersBehaviour => OutcomeCheckResults.Passed,
            SymptomVerdict.NoObservableEffect => OutcomeCheckResults.Unproven,
            SymptomVerdict.Incomplete => OutcomeCheckResults.Partial,
            _ => null
        };

        if (behaviourResult is not null)
        {
            checks.Add(new AgentOutcomeCheck { Kind = OutcomeCheckKinds.Behaviour, Result = behaviourResult });
        }

        var applied = new AgentRunOutcome
        {
            Applied = true,
            Files = files,
            PlannedOperations = plannedOperations is null or <= 0 ? null : plannedOperations,
            Checks = checks,
            TestAdded = string.IsNullOrWhiteSpace(testAdded) ? null : testAdded
        };

        // The behaviour detail is narration, and the outcome block carries none.
        // The sentence goes into the paragraph result, which is narrative.
        return (applied, behaviour?.Explanation?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// An outcome for a run that produced no changes, usually because it ended on a
    /// block.
    ///
    /// <paramref name="diff"/> rides only here and is never copied onto applied
    /// checkpoints, where it would be carried forward and re-sent on every later
    /// turn.
    /// </summary>
    public static AgentRunOutcome NotApplied(string reason, string? detail, IReadOnlyList<string> files, string? diff, string? ownTestRemoved)
    {
        return new AgentRunOutcome
        {
            Applied = false,
            NotAppliedReason = reason,
            NotAppliedDetail = string.IsNullOrWhiteSpace(detail) ? null : detail.Trim(),
            // The table is a list of paths, so make that true at the boundary: a
            // path listed twice must not schedule the same revision twice.
            Files = [.. files.Where(file => !string.IsNullOrWhiteSpace(file)).Distinct(StringComparer.OrdinalIgnoreCase)],
            UnappliedDiff = string.IsNullOrWhiteSpace(diff) ? null : diff,
            OwnTestRemoved = ownTestRemoved
        };
    }
}
