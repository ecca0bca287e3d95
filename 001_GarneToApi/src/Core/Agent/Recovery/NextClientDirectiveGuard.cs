using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// The model writes TYPECHECK-clean, semantically wrong Next JS: a component that calls
/// useState/useEffect/etc. written as a server component, missing the `"use client"` boundary
/// directive. TypeScript and the resolution check have nothing to complain about — the call
/// typechecks — so until the runtime probe boots the app and reads Next's console error, the
/// defect only surfaces as an entitled blocker at the end.
///
/// This is a deterministic edit, not a repair: when a .tsx/.jsx file calls a client React hook
/// and carries no `'use client'` directive at its top (past any leading comments), the directive
/// is prepended.
///
/// Scoped to Next App Router projects (a `next` dependency on the workspace's root package.json
/// plus an `app/` directory or an edit under `app/`) — in any other project the rule has no
/// meaning. Scoped to `.tsx`/`.jsx`, and specifically to non-route files: a `route.ts(x)` cannot
/// carry the directive — <c>next build</c> rejects the combination ("A "use client" file cannot
/// also export a "GET/POST" route handler").
/// </summary>
public static class NextClientDirectiveGuard
{
    private const string Directive = "'use client'";

    /// <summary>
    /// Matches only when the hook name is followed by "(" or "&lt;" after optional whitespace, so
    /// "useStateful" or an import of "useState" alone does not trigger; "\b" keeps "reuseState("
    /// out.
    /// </summary>
    private static readonly Regex ClientHookCall = new(
        @"\buse(State|Effect|LayoutEffect|Reducer|Ref|Context|Transition|DeferredValue|" +
        @"ImperativeHandle|Router|Pathname|SearchParams|Params|FormState|FormStatus|SyncExternalStore)\s*[(<]",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // The DOUBLE-QUOTED directive counts as present too: Next parses both forms as the boundary.
    private static readonly Regex HasDirective = new(
        @"^\s*(?:(?://[^\n]*|/\*.*?\*/)\s*)*['""]use client['""]",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns <paramref name="edits"/> with the directive prepended where warranted. Returns the
    /// input unchanged when the workspace is not a Next App Router project.
    /// </summary>
    public static IReadOnlyList<ScaffoldFileEdit> Apply(
        string? workspaceRoot,
        IReadOnlyList<ScaffoldFileEdit> edits,
        ILogger? logger = null)
    {
        if (edits is null || edits.Count == 0 || !IsNextAppRouterProject(workspaceRoot, edits))
        {
            return edits ?? [];
        }

        List<ScaffoldFileEdit>? result = null;
        for (var i = 0; i < edits.Count; i++)
        {
            var edit = edits[i];
            if (NeedsDirective(edit.TargetPath, edit.NewContent))
            {
                (result ??= new List<ScaffoldFileEdit>(edits))[i] =
                    edit with { NewContent = Prepend(edit.NewContent) };
                logger?.LogInformation(
                    "Next App Router: added the missing 'use client' directive to {Path}, which calls a React hook.",
                    edit.TargetPath);
            }
        }

        return result ?? edits;
    }

    /// <summary>True when <paramref name="path"/> is a client-risk file lacking the directive.</summary>
    internal static bool NeedsDirective(string? path, string? content)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        var normalized = path.Replace('\\', '/');
        if (!normalized.EndsWith(".tsx", StringComparison.OrdinalIgnoreCase)
            && !normalized.EndsWith(".jsx", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Route-handler files can never carry the directive. next build rejects "use client"
        // together with an exported GET/POST/PUT/PATCH/DELETE as an error. The sanctioned place
        // for client behaviour there is a client component the handler imports.
        if (normalized.EndsWith("/route.ts", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith("/route.tsx", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Both checks are plain text scans, so a hook name inside a comment or string still counts
        // as a call, and a directive after leading comments still counts as present.
        return ClientHookCall.IsMatch(content) && !HasDirective.IsMatch(content);
    }

    private static string Prepend(string content)
    {
        // Matches the file's existing line endings; any file without CRLF gets LF. The blank line
        // keeps the directive visually separate.
        var newline = content.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        // A leading byte-order mark is stripped so the directive is truly the first text in the
        // file.
        return Directive + newline + newline + content.TrimStart('\uFEFF');
    }

    /// <summary>
    /// True when the npm workspace root declares the `next` dependency and the edits (or the
    /// already-on-disk tree) identify an App Router layout. A package.json anywhere but the root
    /// is ignored.
    /// </summary>
    private static bool IsNextAppRouterProject(string? workspaceRoot, IReadOnlyList<ScaffoldFileEdit> edits)
    {
        var hasNextDependency = false;
        try
        {
            if (!string.IsNullOrWhiteSpace(workspaceRoot))
            {
                // TopDirectoryOnly with a fixed name yields at most the root package.json; nested
                // workspaces are not consulted.
                foreach (var manifest in Directory.EnumerateFiles(workspaceRoot, "package.json", SearchOption.TopDirectoryOnly))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
                    // Only "dependencies" is read, so a `next` listed only under devDependencies
                    // does not qualify.
                    if (doc.RootElement.TryGetProperty("dependencies", out var deps)
                        && deps.ValueKind == JsonValueKind.Object
                        && deps.TryGetProperty("next", out _))
                    {
                        hasNextDependency = true;
                        break;
                    }
                }
            }
        }
        catch (Exception)
        {
            // Malformed JSON or an unreadable root is treated as not a Next project, leaving edits
            // untouched.
            return false;
        }

        if (!hasNextDependency)
        {
            return false;
        }

        // The `next` dependency is present on pages/-only projects too, so an app/ directory on
        // disk or an edit under app/ is what confirms the router.
        var appDirExists = !string.IsNullOrWhiteSpace(workspaceRoot)
            && Directory.Exists(Path.Combine(workspaceRoot, "app"));
        // Only a root-level "app/" prefix counts; "src/app/" edits do not confirm the router here.
        var appEditExists = edits.Any(edit => edit.TargetPath.Replace('\\', '/').StartsWith("app/", StringComparison.OrdinalIgnoreCase));

        return appDirExists || appEditExists;
    }
}
