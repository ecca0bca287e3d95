/*
 * Checks a dependency change by running the owned test suites whose verification command matches
 * the given command exactly. Each suite runs in its own scratch copy of the workspace, and the
 * result is recorded as a "dependencyCompatibility" proof step. A wrapper around the build runner
 * caps each command at 60 seconds, enforces one overall deadline, and collects executed commands
 * into the list the final step reports. Suites run in order, and the first one that does not pass
 * makes the verdict refuted.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Dependencies;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.TestGeneration;
using GarneTo.Contracts.Security;
using TestVerdict = GarneTo.Api.Core.Agent.TestGeneration.TestSuiteOutcome;

namespace GarneTo.Api.Core.Agent.Verification;

public sealed class DependencyUpgradeProof(IBuildCommandRunner runner)
{
    private sealed class MeasuredRunner(
        IBuildCommandRunner inner,
        List<ProofExecution> executions,
        CancellationToken deadline) : IBuildCommandRunner
    {
        /// <summary>
        /// Ignores the token it is given and uses the shared deadline for both the command and the
        /// checks.
        /// </summary>
        public async Task<BuildCommandOutcome> RunAsync(BuildCheck check, string root, CancellationToken cancellationToken = default)
        {
            deadline.ThrowIfCancellationRequested();
            var clock = Stopwatch.StartNew();
            BuildCommandOutcome outcome = await inner.RunAsync(check with { Timeout = TimeSpan.FromSeconds(60) }, root, deadline)
                .ConfigureAwait(false);
            // Checking again after the command means a deadline that passes mid-run discards the
            // outcome and surfaces as cancellation.
            deadline.ThrowIfCancellationRequested();
            // Commands that never executed leave no execution record.
            if (outcome.Executed)
            {
                executions.Add(new ProofExecution(check.FileName + " " + check.Arguments, outcome.ExitCode, clock.Elapsed.TotalMilliseconds));
            }
            return outcome;
        }
    }

    public async Task<ProofStep> RunAsync(string root, DependencyCommand command, CancellationToken token, TimeSpan? timeout = null)
    {
        var executions = new List<ProofExecution>();
        var observations = new List<object>();
        using var bound = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The whole proof defaults to two minutes unless a timeout is given.
        bound.CancelAfter(timeout ?? TimeSpan.FromMinutes(2));
        var deadline = bound.Token;
        try
        {
            deadline.ThrowIfCancellationRequested();
            var measuredRunner = new MeasuredRunner(runner, executions, deadline);
            IReadOnlyList<DeclaredTestSuite> suites = await new RepositoryTestInventory().InspectAsync(root, deadline)
                .ConfigureAwait(false);
            // Keeps only suites that are proven generated or added in the same workspace, and
            // whose read-only command display equals command.Display exactly.
            IReadOnlyList<DeclaredTestSuite> selected = suites
                .Where(suite => suite.Ownership == TestOwnershipState.ProvenGenerated
                    || suite.Ownership == TestOwnershipState.SameWorkspaceAddition)
                .Where(suite => !string.IsNullOrWhiteSpace(suite.VerificationCommand)
                    && string.Equals(CommandDisplay.ReadOnly(suite.VerificationCommand!), command.Display,
                        StringComparison.Ordinal))
                .ToArray();
            if (selected.Count == 0)
            {
                return Conclude("couldNotRun", "No current study-owned or same-approval test suite for this package admits exactly this command.");
            }
            foreach (DeclaredTestSuite suite in selected)
            {
                deadline.ThrowIfCancellationRequested();
                // Each suite gets a fresh copy, disposed at the end of its iteration, so one
                // suite's changes cannot affect the next.
                await using var sandbox = await WorkspaceScratchCopy.CreateAsync(root, ProjectId: null, WorkspaceId: null, deadline).ConfigureAwait(false);
                // Hashes the manifest in the real root, not the copy, and stores the hash with the
                // suite result.
                string manifestHash = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(Path.Combine(root, command.Manifest), deadline).ConfigureAwait(false))).ToLowerInvariant();
                var result = await new DeclaredTestSuiteRunner(measuredRunner)
                    .RunAsync(suite, sandbox.Root, deadline)
                    .ConfigureAwait(false);
                observations.Add(new { manifestHash, result });
                if (result.Outcome != TestVerdict.Passed)
                {
                    // The reason is the redacted suite output, or the outcome name when that
                    // output is blank.
                    return Conclude("refuted", SecretRedactor.Redact(result.Output, 4_000) is var failure && !string.IsNullOrWhiteSpace(failure)
                        ? failure : result.Outcome.ToString());
                }
            }
            return Conclude("holds");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only the proof's own deadline lands here; a cancelled caller token propagates.
            return Conclude("couldNotRun", "The dependency compatibility proof ran out of time.");
        }

        // Captures the executions and observations gathered so far; Ran is the last execution, or
        // null if none ran.
        ProofStep Conclude(string verdict, string? reason = null) =>
            new()
            {
                Id = Guid.NewGuid().ToString("N"),
                Kind = "dependencyCompatibility",
                Claim = command.Display,
                Verdict = verdict,
                Reason = reason,
                Ran = executions.LastOrDefault(),
                Executions = executions.ToArray(),
                Probe = new ProofProbe(null, command.Display),
                Observed = SecretRedactor.Redact(JsonSerializer.Serialize(observations), 16_000)
            };
    }
}
