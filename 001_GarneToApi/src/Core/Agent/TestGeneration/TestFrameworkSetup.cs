/*
 * Turns the `setup` object of a planner's decision into a record of how to add a test framework:
 * dev dependencies, generated files, the target folder, the test script and the ecosystem.
 * UnitTestPlan.Read passes the plan's `setup` property to Read. A non-object element, or one that
 * carries nothing usable, yields null.
 */
using System.Text;
using System.Text.Json;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>The <c>setup</c> object of a decision: <c>{"ecosystem":"node","framework":"vitest","directory":"backend",
/// "devDependencies":{"supertest":"^7.0.0"},"testScript":"vitest run","files":[{"path":"…","content":"…"}]}</c>.
/// <c>ecosystem</c> tells which manifest <c>directory</c> holds (<c>package.json</c>, a <c>*.csproj</c> test project or
/// <c>pyproject.toml</c>); Node is assumed when it is absent.</summary>
public sealed record TestFrameworkSetup(
    string Framework,
    string Directory,
    IReadOnlyDictionary<string, string> DevDependencies,
    string? TestScript,
    IReadOnlyList<PlannedFile> Files)
{
    public static TestFrameworkSetup? Read(JsonElement element, string fallbackFramework = "")
    {
        if (element.ValueKind != JsonValueKind.Object) return null;

        var devDependencies = new Dictionary<string, string>(StringComparer.Ordinal);
        // A version that is not a JSON string, or is a JSON null, becomes "latest". A key repeated
        // later overwrites the earlier entry.
        if (element.TryGetProperty("devDependencies", out var deps) && deps.ValueKind == JsonValueKind.Object)
            foreach (var entry in deps.EnumerateObject())
                devDependencies[entry.Name] = entry.Value.ValueKind == JsonValueKind.String
                    ? entry.Value.GetString() ?? "latest"
                    : "latest";

        var files = new List<PlannedFile>();
        if (element.TryGetProperty("files", out var filesElement) && filesElement.ValueKind == JsonValueKind.Array)
            foreach (var file in filesElement.EnumerateArray())
            {
                var path = UnitTestJson.Text(file, "path");
                var content = UnitTestJson.Text(file, "content");
                // Entries that lack either path or content are skipped, so a half-formed file
                // never reaches Files.
                if (path is not null && content is not null) files.Add(new PlannedFile(UnitTestWorkspace.Normalise(path), content));
            }

        var framework = UnitTestJson.Text(element, "framework") ?? fallbackFramework;
        // The result is null only when all three are empty. For example, {"framework":"vitest"} is
        // still kept, with no dependencies and no files.
        if (devDependencies.Count == 0 && files.Count == 0 && framework.Length == 0) return null;

        return new TestFrameworkSetup(
            framework,
            UnitTestWorkspace.Normalise(UnitTestJson.Text(element, "directory") ?? string.Empty).TrimEnd('/'),
            devDependencies, UnitTestJson.Text(element, "testScript"), files)
        {
            // Case and surrounding spaces are ignored. Any other value, including a missing one,
            // maps to Node.
            Ecosystem = UnitTestJson.Text(element, "ecosystem")?.Trim().ToLowerInvariant() switch
            {
                "dotnet" => TestEcosystem.Dotnet,
                "python" => TestEcosystem.Python,
                _ => TestEcosystem.Node,
            },
        };
    }

    public TestEcosystem Ecosystem { get; init; }
}
