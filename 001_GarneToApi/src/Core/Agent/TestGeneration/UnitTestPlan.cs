using System.Text.Json;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>The planner's <c>test_plan</c>: which test files to write, kept to at most <c>MaxTests</c> so a run stays
/// bounded. Each planned test is either created or extended.</summary>
public sealed record UnitTestPlan(IReadOnlyList<PlannedTest> Tests, TestFrameworkSetup? Setup)
{
    /// <summary>The most test files a plan keeps.</summary>
    public const int MaxTests = 8;

    /// <summary>Reads the <c>test_plan</c> object. Tests whose path is empty, outside the workspace or already planned
    /// are dropped; an absent or empty plan yields null.</summary>
    public static UnitTestPlan? Read(JsonElement decision)
    {
        if (decision.ValueKind != JsonValueKind.Object
            || !decision.TryGetProperty("test_plan", out var plan) || plan.ValueKind != JsonValueKind.Object
            || !plan.TryGetProperty("tests", out var tests) || tests.ValueKind != JsonValueKind.Array) return null;

        var read = new List<PlannedTest>();
        foreach (var item in tests.EnumerateArray())
        {
            // An absent path normalises to "" and is dropped below, as is a path outside the
            // workspace.
            var path = UnitTestWorkspace.Normalise(UnitTestJson.Text(item, "path") ?? string.Empty);
            // Duplicates are found case-insensitively after normalising, so "Src/a.test.ts" and
            // "src/a.test.ts" keep only the first entry.
            if (path.Length == 0 || !UnitTestWorkspace.IsWorkspacePath(path)
                || read.Any(t => t.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) continue;

            // Only "extend" in any letter case extends; any other action, or none, means create.
            var extend = string.Equals(UnitTestJson.Text(item, "action"), "extend", StringComparison.OrdinalIgnoreCase);
            var covers = UnitTestJson.List(item, "covers").Select(UnitTestWorkspace.Normalise).ToList();
            // Context paths outside the workspace are silently removed, while covers are kept
            // unfiltered.
            var context = UnitTestJson.List(item, "context")
                .Select(UnitTestWorkspace.Normalise).Where(UnitTestWorkspace.IsWorkspacePath).ToList();
            read.Add(new PlannedTest(path, extend, covers, UnitTestJson.List(item, "cases"), ReadSuspected(item), context));
        }

        // The cap applies after filtering, so invalid or duplicate entries do not use up places;
        // of twelve valid tests the first eight are kept.
        return read.Count == 0 ? null
            : new UnitTestPlan(
                read.Take(MaxTests).ToList(),
                plan.TryGetProperty("setup", out var setup) ? TestFrameworkSetup.Read(setup) : null);
    }

    /// <summary>
    /// Reads a test's suspected defects; an entry is kept only when both case and data are
    /// non-empty strings, and a missing array gives an empty list.
    /// </summary>
    private static List<SuspectedDefect> ReadSuspected(JsonElement test)
    {
        var suspected = new List<SuspectedDefect>();
        if (test.TryGetProperty("suspected", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var item in items.EnumerateArray())
            {
                var caseText = UnitTestJson.Text(item, "case");
                var data = UnitTestJson.Text(item, "data");
                if (caseText is { Length: > 0 } && data is { Length: > 0 }) suspected.Add(new SuspectedDefect(caseText, data));
            }
        return suspected;
    }
}
