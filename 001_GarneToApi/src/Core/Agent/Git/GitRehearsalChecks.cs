/*
 * Turns a rehearsal's build checks into a single proof step. It plans build units from the given
 * files, then runs them through a build verifier under a deadline linked to the caller's token.
 * Each execution the runner reports is collected and attached to the step. A refuting failure is
 * decided before completeness is checked, and only the deadline's own cancellation becomes a
 * result; the caller's cancellation propagates.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Verification;

namespace GarneTo.Api.Core.Agent.Git;

/// <summary>
/// Builds what the given files belong to, in the rehearsal tree, within GitRehearsal:CheckTimeoutSeconds
/// (180 by default): every planned check passing holds, a failing one refutes, nothing to build or
/// an unfinished build could not run.
/// </summary>
public sealed class GitRehearsalChecks(IBuildCommandRunner runner, IConfiguration configuration) : IGitRehearsalChecks
{
    public async Task<ProofStep> VerifyAsync(string root, IReadOnlyList<string> files, CancellationToken token)
    {
        var timeout = TimeSpan.FromSeconds(configuration.GetValue("GitRehearsal:CheckTimeoutSeconds", 180));
        var plan = ScaffoldBuildPlanner.Plan(root, files);
        var executions = new List<ProofExecution>();
        // Copies the executions list at the moment of each return, so a step carries only what the
        // runner had reported by then; every call gets a fresh id.
        ProofStep Step(string verdict, string observed, string? reason = null) => new()
        {
            Id = Guid.NewGuid().ToString("N"),
            Kind = "gitRehearsalChecks",
            Claim = "The rehearsed tree builds.",
            Verdict = verdict,
            Reason = reason,
            Observed = observed,
            Executions = executions.ToArray()
        };
        // Returns before any deadline or runner is created, so this step has no executions and an
        // empty observation.
        if (plan.Count == 0) return Step("couldNotRun", "", "noBuildableUnit");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        try
        {
            // The callback can run from several checks at once, so appends to the shared list are
            // locked.
            var proofRunner = new SystemBuildProofRunner(root, plan, runner, timeout, execution => { lock (executions) executions.Add(execution); });
            var report = await new ScaffoldBuildVerifier(proofRunner, null, false).VerifyAsync(root, files, deadline.Token).ConfigureAwait(false);
            var observed = report.Summarize();
            // A failure outranks everything else, even other checks that timed out.
            if (report.AnyFailed) return Step("refuted", observed);
            // For example, if every check passed but one is flagged TimedOut, the step is
            // couldNotRun with checksIncomplete rather than holds.
            return report.AllPassed && report.Checks.All(check => !check.TimedOut)
                ? Step("holds", observed)
                : Step("couldNotRun", observed, "checksIncomplete");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Reached only when the deadline fired; if the caller's token was cancelled, the
            // filter lets the exception propagate.
            return Step("couldNotRun", "", "timedOut");
        }
    }
}
