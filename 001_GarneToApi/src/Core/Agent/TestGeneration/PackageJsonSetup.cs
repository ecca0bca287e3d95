using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Edits an existing package.json rather than replacing it, so a runner is
/// added without losing what the project already had.
/// </summary>
public static class PackageJsonSetup
{
    private const string NpmPlaceholder = "no test specified";

    /// <summary>
    /// The manifest with <paramref name="devDependencies"/> added to the block
    /// they belong in, and <paramref name="testScript"/> as the runner when
    /// there is none. Dependencies the manifest already declares stay where
    /// they are; nothing else is rewritten.
    /// </summary>
    public static string Apply(
        string packageJson,
        IReadOnlyDictionary<string, string> devDependencies,
        string testScript)
    {
        // Input that parses to an array or value throws; input that is not JSON throws from the
        // parser.
        var root = System.Text.Json.Nodes.JsonNode.Parse(packageJson) as System.Text.Json.Nodes.JsonObject
            ?? throw new System.InvalidOperationException("package.json is not a JSON object.");
        var runtime = root["dependencies"] as System.Text.Json.Nodes.JsonObject;
        var development = root["devDependencies"] as System.Text.Json.Nodes.JsonObject;
        if (development is null)
        {
            development = new System.Text.Json.Nodes.JsonObject();
            root["devDependencies"] = development;
        }

        foreach (var (name, version) in devDependencies)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            if (development.ContainsKey(name)) continue;
            // A package already under runtime dependencies is not duplicated into devDependencies,
            // and an existing devDependency version is never replaced.
            if (runtime?.ContainsKey(name) == true) continue;
            // A blank version is written as "latest".
            development[name] = string.IsNullOrWhiteSpace(version) ? "latest" : version;
        }

        if (!string.IsNullOrWhiteSpace(testScript))
        {
            var scripts = root["scripts"] as System.Text.Json.Nodes.JsonObject;
            if (scripts is null)
            {
                scripts = new System.Text.Json.Nodes.JsonObject();
                root["scripts"] = scripts;
            }

            // npm writes a failing placeholder command in place of a real one.
            // That line is not a runner and is replaced.
            string? existing = scripts["test"]?.GetValue<string>();
            // A real test script the project already has is left as it is; only a blank one or the
            // npm placeholder is replaced.
            if (string.IsNullOrWhiteSpace(existing) ||
                existing.Contains(NpmPlaceholder, StringComparison.OrdinalIgnoreCase))
                scripts["test"] = testScript;
        }

        return root.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }) + "\n";
    }
}
