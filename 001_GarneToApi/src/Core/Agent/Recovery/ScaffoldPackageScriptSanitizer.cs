using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// A generated package.json whose build script first deletes and reinstalls its dependencies
/// ("rm -rf node_modules &amp;&amp; npm install &amp;&amp; vite build") fails wherever rm is not a
/// command. The delete and reinstall steps are dropped so the script runs the bundler directly;
/// the dependencies are installed by the build's own install step.
/// </summary>
public static class ScaffoldPackageScriptSanitizer
{
    private static readonly string[] ReinstallCommands =
        ["npm install", "npm i", "npm ci", "yarn install", "yarn", "pnpm install", "pnpm i"];

    /// <summary>The sanitized manifest, or null when it needs no change or cannot be read.</summary>
    public static string? SanitizeBuildScripts(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        JsonObject? root;
        try
        {
            root = JsonNode.Parse(content) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }

        if (root?["scripts"] is not JsonObject scripts)
        {
            return null;
        }

        var changed = false;
        foreach (var (name, value) in scripts.ToArray())
        {
            if (value is not JsonValue scriptValue
                || !scriptValue.TryGetValue<string>(out var script)
                || !script.Contains("rm -rf", StringComparison.Ordinal))
            {
                continue;
            }

            var kept = script.Split("&&", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Where(step => !step.StartsWith("rm -rf", StringComparison.Ordinal)
                    && !ReinstallCommands.Any(command => string.Equals(step, command, StringComparison.Ordinal)))
                .ToArray();
            // A script that was nothing but the delete and reinstall is left alone: there is no
            // bundler step to keep.
            if (kept.Length == 0)
            {
                continue;
            }

            scripts[name] = string.Join(" && ", kept);
            changed = true;
        }

        return changed
            ? root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })
            : null;
    }
}
