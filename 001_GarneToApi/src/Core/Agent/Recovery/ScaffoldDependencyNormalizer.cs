using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Makes a generated frontend's npm manifest installable by a machine the generator has never seen.
///
/// WHAT IT MAY CHANGE, DELIBERATELY NARROW
/// <list type="bullet">
/// <item>A VOLATILE SPEC: an npm dist-tag ("latest", "next", "canary"), a wildcard or open range, or blank. Each
/// resolves to a moving target, so a name with a known-good pin gets that pin instead. Any other range is the
/// developer's call and wins.</item>
/// <item>TAILWIND UNDER A V3 SHAPE: when the manifest mentions tailwindcss and the PostCSS config and stylesheet are
/// not in the v4 shape, tailwindcss, autoprefixer and postcss are pinned as devDependencies, and a tailwindcss spec
/// of major 4 or later is pinned back to 3.</item>
/// </list>
///
/// WHAT IT MUST NOT TOUCH
/// It never replaces a range the developer chose outside those cases, and never touches a project whose PostCSS
/// config or stylesheet opts into Tailwind 4.
/// </summary>
public static class ScaffoldDependencyNormalizer
{
    /// <summary>
    /// Known-good versions used in place of a volatile spec: Tailwind 3, Vite 5 with the React plugin, React 18.
    /// The set is curated, never "every package in npm".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KnownGood =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["react"] = "^18.3.1",
            ["react-dom"] = "^18.3.1",
            ["react-router-dom"] = "^6.28.0",
            ["@vitejs/plugin-react"] = "^4.3.3",
            ["vite"] = "^5.4.11",
            ["typescript"] = "^5.7.2",
            ["tailwindcss"] = "^3.4.16",
            ["autoprefixer"] = "^10.4.20",
            ["postcss"] = "^8.4.49",
            ["@types/react"] = "^18.3.12",
            ["@types/react-dom"] = "^18.3.1",
        };

    /// <summary>
    /// Returns the corrected JSON (indented) when something needed correcting, or <c>null</c> when the manifest is
    /// already installable, is not a manifest, or does not parse.
    /// </summary>
    public static string? Normalize(string packageJson, string? postcssConfig, string? cssContent)
    {
        if (string.IsNullOrWhiteSpace(packageJson))
        {
            return null;
        }

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(packageJson);
        }
        catch
        {
            // The parse gate is the job of whichever stage accepted this file.
            return null;
        }

        if (root is not JsonObject manifest)
        {
            return null;
        }

        var changed = false;
        var mentionsTailwind = false;

        foreach (var section in new[] { "dependencies", "devDependencies" })
        {
            if (manifest[section] is not JsonObject dependencies)
            {
                continue;
            }

            // The keys are copied to an array first because the loop assigns into the same object
            // it enumerates.
            foreach (var name in dependencies.Select(kv => kv.Key).ToArray())
            {
                if (string.Equals(name, "tailwindcss", StringComparison.OrdinalIgnoreCase))
                {
                    mentionsTailwind = true;
                }

                // GetValue throws when a spec is not a JSON string, such as a number or object;
                // that exception is not caught here.
                var current = dependencies[name]?.GetValue<string>();
                // A volatile spec with no curated pin is left as it is; only names in KnownGood
                // are ever rewritten.
                if (IsVolatile(current) && KnownGood.TryGetValue(name, out var safe) &&
                    !string.Equals(current, safe, StringComparison.Ordinal) &&
                    !(string.Equals(name, "tailwindcss", StringComparison.OrdinalIgnoreCase) &&
                      TailwindConfigStyle(postcssConfig, cssContent) == TailwindStyle.V4))
                {
                    dependencies[name] = safe;
                    changed = true;
                }
            }
        }

        // The Tailwind shape is judged from the PostCSS config and stylesheet that will be written alongside.
        if (mentionsTailwind && TailwindConfigStyle(postcssConfig, cssContent) != TailwindStyle.V4)
        {
            // Only tailwindcss is also pulled back on major 4 or above, because v4 would not run
            // under a v3-shaped or unknown config.
            changed |= EnsureDevDependency(manifest, "tailwindcss", KnownGood["tailwindcss"], static s => IsVolatile(s) || IsMajorAtLeast(s, 4));
            changed |= EnsureDevDependency(manifest, "autoprefixer", KnownGood["autoprefixer"], static s => IsVolatile(s));
            changed |= EnsureDevDependency(manifest, "postcss", KnownGood["postcss"], static s => IsVolatile(s));
        }

        // Null when nothing changed, so callers can skip rewriting an already-installable
        // manifest.
        return changed ? manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) : null;
    }

    private static TailwindStyle TailwindConfigStyle(string? postcssConfig, string? cssContent)
    {
        var postcss = postcssConfig ?? string.Empty;
        var css = cssContent ?? string.Empty;

        // v4 names its entry points differently; any one of these is conclusive and none of them is a v3 project.
        if (postcss.Contains("@tailwindcss/postcss", StringComparison.OrdinalIgnoreCase) ||
            css.Contains("@import \"tailwindcss\"", StringComparison.OrdinalIgnoreCase) ||
            css.Contains("@import 'tailwindcss'", StringComparison.OrdinalIgnoreCase))
        {
            // v4 markers are checked before v3 ones because "@tailwindcss/postcss" also contains
            // "tailwindcss".
            return TailwindStyle.V4;
        }

        if (postcss.Contains("tailwindcss", StringComparison.OrdinalIgnoreCase) ||
            css.Contains("@tailwind ", StringComparison.OrdinalIgnoreCase))
        {
            return TailwindStyle.V3;
        }

        // Neither marker found; this is treated like V3 by the caller, so Tailwind still gets
        // pinned to 3.
        return TailwindStyle.Unknown;
    }

    private enum TailwindStyle
    {
        Unknown,
        V3,
        V4,
    }

    /// <summary>
    /// Pins <paramref name="name"/> as a devDependency unless the developer already chose a concrete range, in which
    /// case that choice is respected. Returns <c>true</c> when the manifest changed.
    /// </summary>
    private static bool EnsureDevDependency(
        JsonObject manifest,
        string name,
        string pinnedSpec,
        Func<string, bool> overwriteIf)
    {
        if (manifest["devDependencies"] is not JsonObject dev)
        {
            dev = new JsonObject();
            // The devDependencies object is created up front, so a manifest without one gains it
            // even when nothing is pinned.
            manifest["devDependencies"] = dev;
        }

        var existing = dev[name]?.GetValue<string>();
        var inDependencies = (manifest["dependencies"] as JsonObject)?[name]?.GetValue<string>();

        // A name already declared in dependencies stays there: a spec that needs pinning is re-pinned in place
        // rather than moved to devDependencies.
        if (existing is null && inDependencies is null)
        {
            dev[name] = pinnedSpec;
            return true;
        }

        if (existing is not null && overwriteIf(existing) && !string.Equals(existing, pinnedSpec, StringComparison.Ordinal))
        {
            dev[name] = pinnedSpec;
            return true;
        }

        // Only reached when the name exists solely in dependencies; it is re-pinned in that
        // section.
        if (existing is null && inDependencies is not null && overwriteIf(inDependencies))
        {
            var production = manifest["dependencies"] as JsonObject;
            if (production is not null && !string.Equals(inDependencies, pinnedSpec, StringComparison.Ordinal))
            {
                production[name] = pinnedSpec;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when a manifest spec cannot be the thing a developer pinned on purpose: an npm dist-tag, a wildcard or
    /// open range, or blank. Any other spec is respected as the project owner's choice.
    /// </summary>
    private static bool IsVolatile(string? spec)
    {
        if (string.IsNullOrWhiteSpace(spec))
        {
            return true;
        }

        var value = spec.Trim().ToLowerInvariant();
        // Any other range, such as "^4.0.0" or ">=1.0.0", counts as deliberate and is kept.
        return value is "latest" or "canary" or "next" or ">=0" or "*.*.*" or "*" or "x" or "";
    }

    private static bool IsMajorAtLeast(string spec, int major)
    {
        if (string.IsNullOrWhiteSpace(spec))
        {
            return false;
        }

        // The first run of digits is the major: "^4.1.0" gives 4 and "~3.4" gives 3; a spec with
        // no digits is never at least the given major.
        var digits = new string(spec.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digits, out var value) && value >= major;
    }
}
