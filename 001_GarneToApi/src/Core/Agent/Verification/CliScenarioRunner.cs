/*
 * Runs a scripted exchange against a started command-line process and turns it into proof. Each
 * plan step becomes a ProofStep with a verdict, and those steps roll up into one "cliScenario"
 * step that is returned alongside them. All steps share one deadline linked to the caller's token.
 * They also share one read position into the instance's accumulated output, so each read sees only
 * text that arrived after the previous input or reply. Steps run strictly in plan order, and the
 * run stops at the first step that does not hold.
 */
using System.Diagnostics;
using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Contracts.Security;

namespace GarneTo.Api.Core.Agent.Verification;

public sealed class CliScenarioRunner(IActionGate? actions = null)
{
    private readonly IActionGate? actions = actions;

    /// <summary>
    /// Drives a started command-line instance through the plan's steps: sendInput writes a line,
    /// readOutput reads the reply after its marker (interactive: new output only, waiting for the
    /// marker; oneShot: the drained output), expectExit waits for the exit code. The run stops at
    /// the first step that does not hold; it holds only when every step held.
    /// </summary>
    public async Task<BrowserScenarioProof> RunAsync(OwnedAppInstance instance, CliScenarioPlan plan, AgentRequest request,
        Func<AgentStreamEvent, Task> stream, CancellationToken token)
    {
        // The plan timeout sits on a linked source so the catch below can tell a scenario timeout
        // from a caller cancellation; a caller cancellation is not caught and propagates.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(token);
        bounded.CancelAfter(plan.TimeoutMs);
        var clock = Stopwatch.StartNew();
        var steps = new List<ProofStep>();
        // Length of instance.Output already accounted for; the next readOutput looks only past
        // this point.
        var consumed = 0;
        string? reason = null;
        foreach (var step in plan.Steps)
        {
            var started = clock.Elapsed.TotalMilliseconds;
            string verdict, observed = "";
            try
            {
                switch (step.Action)
                {
                    case "sendInput":
                        // Marks everything printed before this input as seen, so the following
                        // read judges only the reply to this input.
                        consumed = instance.Output.Length;
                        await instance.SendInputAsync(step.Text!, bounded.Token).ConfigureAwait(false);
                        verdict = "holds";
                        break;
                    case "expectExit":
                        await instance.WaitForCompletionAsync(bounded.Token).ConfigureAwait(false);
                        // With no exit code available, the observed text is empty.
                        observed = instance.ExitCode?.ToString() ?? "";
                        verdict = instance.ExitCode == step.ExpectedExitCode ? "holds" : "refuted";
                        break;
                    default:
                        // Any action other than sendInput and expectExit is handled as readOutput.
                        var reply = await ReplyAsync(instance, plan.Mode, step.Until, consumed, bounded.Token).ConfigureAwait(false);
                        if (reply is null)
                        {
                            (verdict, reason) = ("couldNotRun", "cliOutputMarkerMissing");
                            break;
                        }
                        // Moves past all current output, not just the reply, so text printed after
                        // the reply is also skipped by the next read.
                        consumed = instance.Output.Length;
                        observed = reply;
                        // "equals" compares the trimmed reply exactly, so "  42\n" matches "42";
                        // any other comparison is an ordinal substring check.
                        var matches = step.Comparison == "equals"
                            ? reply.Trim() == step.Expected
                            : reply.Contains(step.Expected!, StringComparison.Ordinal);
                        verdict = matches ? "holds" : "refuted";
                        break;
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                (verdict, reason) = ("couldNotRun", "cliScenarioTimedOut");
            }
            catch (InvalidOperationException)
            {
                (verdict, reason) = ("couldNotRun", "cliInputUnavailable");
            }
            // Failed steps are recorded too, with redacted output capped at 4000 characters and
            // the duration of this step alone.
            steps.Add(new ProofStep
            {
                Id = step.Id, Kind = step.Action, Claim = step.Claim, Verdict = verdict,
                Observed = SecretRedactor.Redact(observed, 4000),
                Interaction = new ProofInteraction(step.Action, instance.ProcessId, clock.Elapsed.TotalMilliseconds - started),
            });
            if (verdict != "holds") break;
        }
        // "holds" needs every plan step recorded and held, so an empty plan holds. Otherwise the
        // result is "refuted" if a step was refuted, else "couldNotRun" with the last reason set.
        var overall = steps.Count == plan.Steps.Count && steps.All(item => item.Verdict == "holds") ? "holds"
            : steps.Any(item => item.Verdict == "refuted") ? "refuted" : "couldNotRun";
        // The summary keeps each step's id, verdict and observed text, plus whether the output was
        // truncated, redacted and capped at 12,000 characters.
        return new BrowserScenarioProof(new ProofStep
        {
            Id = Guid.NewGuid().ToString("N"), Kind = "cliScenario", Claim = plan.Claim, Verdict = overall,
            Reason = overall == "couldNotRun" ? reason : null,
            Interaction = new ProofInteraction("cli", instance.ProcessId, clock.Elapsed.TotalMilliseconds),
            Observed = SecretRedactor.Redact(JsonSerializer.Serialize(new
            {
                steps = steps.Select(item => new { item.Id, item.Verdict, item.Observed }),
                outputTruncated = instance.OutputTruncated,
            }), 12_000),
        }, steps);
    }

    /// <summary>
    /// The output after the marker (or all new output without one). Interactive runs wait for the
    /// marker and a complete line after it; oneShot runs read what the finished process printed.
    /// </summary>
    private static async Task<string?> ReplyAsync(OwnedAppInstance instance, string mode, string? until, int consumed, CancellationToken token)
    {
        // Polls every 50 ms until a reply is ready or can no longer arrive.
        while (true)
        {
            var output = instance.Output;
            var fresh = output.Length > consumed ? output[consumed..] : "";
            // Without a marker, at is 0, so all fresh output counts as the reply.
            var at = string.IsNullOrEmpty(until) ? 0 : fresh.IndexOf(until, StringComparison.Ordinal);
            if (at >= 0)
            {
                // The reply starts right after the marker; for example, fresh "ok> 5\n" with
                // marker "ok> " gives "5\n".
                var reply = fresh[(at + (until?.Length ?? 0))..];
                // Interactive runs wait for a newline so a half-printed line is not judged. A
                // oneShot or stopped process returns what is there, even if empty.
                if (mode == "oneShot" || !instance.IsRunning || reply.Contains('\n')) return reply;
            }
            else if (mode == "oneShot" || !instance.IsRunning)
            {
                // The marker is absent and no more output can come; the caller reports this as
                // cliOutputMarkerMissing.
                return null;
            }
            // Cancellation makes the delay throw, which ends the wait at the scenario deadline.
            await Task.Delay(50, token).ConfigureAwait(false);
        }
    }
}
