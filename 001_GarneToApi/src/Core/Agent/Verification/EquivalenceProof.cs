using System.Text.Json;
using System.Text.Json.Nodes;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// Whether a refactor changed behaviour, shown directly.
///
/// The whole point of running the tests first is to know which of them *already*
/// failed, so that afterwards a failure means something new. This does that for
/// an arbitrary probe rather than for a named test: run it against the workspace
/// the developer had, then run the identical thing against the workspace with
/// the change applied, and compare what each measured.
/// </summary>
internal static class EquivalenceProof
{
    /// <summary>
    /// Compared as nodes rather than raw bytes, because a tool can legitimately
    /// measure an object whose keys arrive in a different order on each run.
    /// Those are the same observation.
    /// </summary>
    internal static bool SameMeasurement(JsonElement before, JsonElement after) =>
        JsonNode.DeepEquals(LastValueJson.Node(before), LastValueJson.Node(after));

    /// <summary>
    /// A missing baseline is returned as a verdict: <c>couldNotRun</c>,
    /// because the comparison is impossible rather than the change having no
    /// effect.
    /// </summary>
    public static async Task<ProofStep> RunAsync(
        BehaviourProbeRunner runner,
        BehaviourProbePlan plan,
        BehaviourProbeInput input,
        AgentRequest request,
        BehaviourProbeBudget budget,
        Func<AgentStreamEvent, Task> stream,
        CancellationToken token,
        int maximum,
        TimeSpan timeout)
    {
        if (input.Baseline is null)
        {
            // Returned as a verdict rather than thrown, for the reason above.
            return new ProofStep
            {
                Id = Guid.NewGuid().ToString("N"),
                Kind = input.Kind,
                Claim = plan.Claim,
                Verdict = "couldNotRun",
                Reason = "equivalenceBaselineUnavailable",
                // The baseline's own text is left out: it is the context, not
                // the statement - the step's title already says it is absent.
                Observed = string.Empty,
            };
        }
        // The timeout covers the before and after runs together rather than each one, so a slow
        // baseline leaves less time for the change. Only this linked source fires on it, which is
        // how the catch below tells a timeout apart from the caller cancelling.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(token);
        bounded.CancelAfter(timeout);

        // Declared outside the try so a timeout after the baseline finished can still report the
        // baseline's observations and executions.
        ProofStep? before = null;
        try
        {
            before = await runner.RunAsync(
                plan, input, request, budget, stream, bounded.Token, maximum, timeout,
                input.Baseline, "before").ConfigureAwait(false);
            // A baseline that could not run gives nothing to compare against, so the after run is
            // skipped and the reason is marked as coming from the before side.
            if (before.Verdict == "couldNotRun")
                return before with { Reason = $"before:{before.Reason}" };

            var after = await runner.RunAsync(
                plan, input, request, budget, stream, bounded.Token, maximum, timeout,
                null, "after").ConfigureAwait(false);
            var unmeasured = after.Verdict == "couldNotRun"
                || !Present(before.MeasuredValue) || !Present(after.MeasuredValue);
            // Both sides are compared only when both produced a measurement. Even then the verdict
            // also needs both runs to hold on their own, so a matching but failing measurement is
            // still refuted.
            var same = !unmeasured &&
                SameMeasurement(before.MeasuredValue!.Value, after.MeasuredValue!.Value);

            // Cannot hold when either side cannot be measured. Without this an
            // environment that never produces a measurement would read as "holds",
            // so broken tooling would quietly pass as a proven refactor.
            return after with
            {
                Verdict = unmeasured
                    ? "couldNotRun"
                    : same && before.Verdict == "holds" && after.Verdict == "holds"
                        ? "holds"
                        : "refuted",
                Reason = unmeasured ? $"after:{after.Reason ?? "missingMeasuredValues"}" : null,
                Executions = before.Executions.Concat(after.Executions).ToArray(),
                Observed = JsonSerializer.Serialize(new
                {
                    before = before.Id,
                    after = after.Id,
                    beforeValue = before.MeasuredValue,
                    afterValue = after.MeasuredValue,
                    sameMeasurement = same,
                    beforeDetected = before.Observed,
                    afterDetected = after.Observed,
                }),
            };
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return new ProofStep
            {
                Id = Guid.NewGuid().ToString("N"),
                Kind = input.Kind,
                Claim = plan.Claim,
                Verdict = "couldNotRun",
                Reason = "equivalenceTimedOut",
                Observed = before?.Observed ?? "",
                Executions = before?.Executions ?? Array.Empty<ProofExecution>(),
            };
        }
    }

    /// <summary>
    /// Only a non-empty array or object counts as a measurement. Null, scalars, "[]" and "{}" all
    /// read as not measured, so two empty results never count as the same.
    /// </summary>
    internal static bool Present(JsonElement? value) =>
        value is { } element &&
        (element.ValueKind == JsonValueKind.Array && element.GetArrayLength() > 0 ||
         element.ValueKind == JsonValueKind.Object && element.EnumerateObject().Any());
}
