/*
 * Checks the JSON report of a browser scenario run against the plan that was run and the process
 * exit code, returning typed facts or null. The records describe planned steps and the parsed
 * per-step results. Parse applies size and step limits, ties the top-level verdict to the exit
 * code, then walks the reported steps in plan order, recomputing the readText and consoleErrors
 * verdicts from what was observed. Any mismatch or malformed JSON gives null instead of an
 * exception.
 */
namespace GarneTo.Api.Core.Agent.Verification;

public sealed record AppScenarioStep(
    string Id, string Action, string Claim,
    string? Path = null, string? Selector = null, string? Text = null,
    string? Expected = null, string? Comparison = null);
public sealed record BrowserScenarioPlan(
    string Claim, IReadOnlyList<AppScenarioStep> Steps, int TimeoutMs = 60000);
public sealed record BrowserStepFact(
    string Id, string Action, string Verdict,
    System.Text.Json.JsonElement Observed, double DurationMs);
public sealed record BrowserScenarioFacts(
    string Verdict, string? Reason, IReadOnlyList<BrowserStepFact> Steps,
    System.Text.Json.JsonElement Raw);
public static class BrowserScenarioProtocol
{
    public static BrowserScenarioFacts? Parse(string json, BrowserScenarioPlan scenario, int exitCode)
    {
        // Rejects input longer than 262144 characters, and plans with no steps, more than 24
        // steps, or duplicate ids under ordinal comparison, before any JSON is parsed.
        if (json.Length > 262144 || scenario.Steps.Count < 1 || scenario.Steps.Count > 24 ||
            scenario.Steps.Select(step => step.Id).Distinct(StringComparer.Ordinal).Count() != scenario.Steps.Count) return null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            // The exit code must match the verdict: holds is 0, refuted is 1, couldNotRun is 2, so
            // "refuted" with exit code 0 gives null. The steps array may be shorter than the plan
            // but never longer.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object || Text(root, "verdict") is not { } verdict ||
                verdict is not ("holds" or "refuted" or "couldNotRun") ||
                exitCode != (verdict == "holds" ? 0 : verdict == "refuted" ? 1 : 2) ||
                !root.TryGetProperty("steps", out var steps) || steps.ValueKind != System.Text.Json.JsonValueKind.Array ||
                steps.GetArrayLength() > scenario.Steps.Count) return null;
            var facts = new List<BrowserStepFact>();
            var anyHeld = false;
            foreach (var item in steps.EnumerateArray())
            {
                // Items are matched by position, so the nth item must carry the nth planned step's
                // id and action. The length cap above keeps this index in range.
                var expected = scenario.Steps[facts.Count];
                if (item.ValueKind != System.Text.Json.JsonValueKind.Object || Text(item, "id") != expected.Id ||
                    Text(item, "action") != expected.Action || Text(item, "verdict") is not { } stepVerdict ||
                    stepVerdict is not ("holds" or "refuted" or "couldNotRun") ||
                    !item.TryGetProperty("observed", out var observed) ||
                    !item.TryGetProperty("durationMs", out var durationElement) ||
                    durationElement.ValueKind != System.Text.Json.JsonValueKind.Number ||
                    !durationElement.TryGetDouble(out var duration) || !double.IsFinite(duration) || duration < 0)
                    return null;
                // No item may follow a step that did not hold, so a refuted or couldNotRun step
                // can only come last.
                if (facts.Any(step => step.Verdict != "holds")) return null;
                if (stepVerdict != "couldNotRun" && expected.Action == "readText")
                {
                    if (observed.ValueKind != System.Text.Json.JsonValueKind.String ||
                        expected.Expected is null || expected.Comparison is not ("equals" or "contains"))
                        return null;
                    var actual = observed.GetString()!;
                    // For example, Expected "Saved" with Comparison "contains" and observed
                    // "Saved!" matches, so the step must report holds. Reporting refuted instead
                    // gives null.
                    var matches = expected.Comparison == "equals" ? actual == expected.Expected : actual.Contains(expected.Expected, StringComparison.Ordinal);
                    if (stepVerdict != (matches ? "holds" : "refuted")) return null;
                    anyHeld = true;
                }
                else if (stepVerdict != "couldNotRun" && expected.Action == "consoleErrors")
                {
                    // At most 32 entries, all strings. An empty array must report holds and any
                    // entry must report refuted.
                    if (observed.ValueKind != System.Text.Json.JsonValueKind.Array || observed.GetArrayLength() > 32 ||
                        observed.EnumerateArray().Any(error => error.ValueKind != System.Text.Json.JsonValueKind.String) ||
                        stepVerdict != (observed.GetArrayLength() == 0 ? "holds" : "refuted")) return null;
                    anyHeld = true;
                }
                else if (stepVerdict == "refuted") return null;
                // Clone keeps the observed element usable after the JsonDocument is disposed.
                facts.Add(new BrowserStepFact(expected.Id, expected.Action, stepVerdict, observed.Clone(), duration));
            }
            // An overall holds needs every planned step reported and holding, and at least one
            // step that was rechecked.
            if (verdict == "holds" && (!anyHeld || facts.Count != scenario.Steps.Count || facts.Any(step => step.Verdict != "holds"))) return null;
            // An overall refuted must point at a refuted step. couldNotRun gets no further check.
            if (verdict == "refuted" && !facts.Any(step => step.Verdict == "refuted")) return null;
            return new BrowserScenarioFacts(verdict, Text(root, "reason"), facts, root.Clone());
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
    /// <summary>
    /// Gives null when the property is missing or is not a JSON string.
    /// </summary>
    private static string? Text(System.Text.Json.JsonElement item, string name) =>
        item.TryGetProperty(name, out var child) && child.ValueKind == System.Text.Json.JsonValueKind.String ? child.GetString() : null;
}
