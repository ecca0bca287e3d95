/*
 * Every snapshot is keyed by its cleaned path, and that one dictionary serves as both the file
 * list and the file contents for all later steps; nothing is read from disk. Each package.json
 * marks a package root. For each root, FindPrunableOrphans collects the candidate scripts under
 * src/ and asks FindEntries for the start files. It then walks the import graph depth-first,
 * turning each specifier into a dictionary key through Resolve and ResolveFile. Candidates the
 * walk never reached are returned, and the results of all packages are concatenated.
 */
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Finds the frontend source files nothing in the app imports: duplicates and leftovers a stage
/// wrote beside the files the app really uses. They add nothing at run time but still go through
/// the type-checker, so a stale copy can break the build.
///
/// Only script files under a package's src/ folder count, and only for a package whose entry is
/// known (a script index.html loads, or src/main.* / src/index.*). The import graph is walked from
/// that entry through relative, "@/" and "~/" imports, and bare names the package's own folders hold. A package that imports by pattern
/// (import.meta.glob, require.context) is left alone, since its graph cannot be read statically.
/// </summary>
public static class ScaffoldReachabilityGuard
{
    private static readonly string[] ScriptExtensions = [".tsx", ".ts", ".jsx", ".js", ".mjs", ".cjs"];

    /// <summary>
    /// Captures the quoted specifier after from, import(, a side-effect import or require(. The
    /// pattern scans raw text, so an import inside a comment or string still counts as an edge and
    /// keeps its target reachable.
    /// </summary>
    private static readonly Regex ImportSpecifier = new(
        @"(?:\bfrom\s*|\bimport\s*\(\s*|\bimport\s+|\brequire\s*\(\s*)['""]([^'""]+)['""]",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex HtmlScript = new(
        @"<script[^>]*\bsrc\s*=\s*['""]([^'""]+)['""]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static IReadOnlyList<string> FindPrunableOrphans(IReadOnlyList<ScaffoldFileSnapshot> files)
    {
        // Keys compare case-insensitively, so "Src/App.tsx" and "src/App.tsx" collapse into one
        // entry, and the later snapshot's content wins.
        var byPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            byPath[Norm(file.RelativePath)] = file.Content ?? string.Empty;
        }

        var orphans = new List<string>();
        // Each manifest is handled on its own. A package.json at the workspace root has root ""
        // and, through Combine, the prefix "src/"; one at "web/package.json" gets "web/src/".
        foreach (var manifest in byPath.Keys.Where(path => FileName(path).Equals("package.json", StringComparison.OrdinalIgnoreCase)))
        {
            var root = DirOf(manifest);
            var srcPrefix = Combine(root, "src") + "/";
            var sources = byPath.Keys
                .Where(path => path.StartsWith(srcPrefix, StringComparison.OrdinalIgnoreCase) && IsPrunableScript(path))
                .ToArray();
            if (sources.Length == 0)
            {
                continue;
            }

            // One pattern-importing file anywhere in the package's sources is enough to skip the
            // whole package.
            if (sources.Any(path => byPath[path].Contains("import.meta.glob", StringComparison.Ordinal)
                || byPath[path].Contains("require.context", StringComparison.Ordinal)))
            {
                continue;
            }

            var entries = FindEntries(root, byPath);
            if (entries.Count == 0)
            {
                continue;
            }

            var reached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // reached doubles as the visited set, so import cycles such as a.ts ↔ b.ts end after
            // each file is scanned once.
            var pending = new Stack<string>(entries);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                if (!reached.Add(current) || !byPath.TryGetValue(current, out var content))
                {
                    continue;
                }

                foreach (Match match in ImportSpecifier.Matches(content))
                {
                    // Resolve can return non-script keys such as "src/App.css"; these are scanned
                    // too, but only entries of sources can ever be reported.
                    var resolved = Resolve(current, match.Groups[1].Value, root, byPath);
                    if (resolved is not null && !reached.Contains(resolved))
                    {
                        pending.Push(resolved);
                    }
                }
            }

            // A file is reported only if it is a candidate of this package and no path from an
            // entry led to it.
            orphans.AddRange(sources.Where(path => !reached.Contains(path)));
        }

        return orphans;
    }

    /// <summary>
    /// External script URLs are ignored. A src of "/src/main.tsx" is trimmed and resolved against
    /// the package root, for example to "web/src/main.tsx".
    /// </summary>
    private static List<string> FindEntries(string root, Dictionary<string, string> byPath)
    {
        var entries = new List<string>();
        if (byPath.TryGetValue(Combine(root, "index.html"), out var html))
        {
            foreach (Match match in HtmlScript.Matches(html))
            {
                var src = match.Groups[1].Value;
                if (src.Contains("://", StringComparison.Ordinal))
                {
                    continue;
                }

                var resolved = ResolveFile(Combine(root, src.TrimStart('/')), byPath);
                if (resolved is not null)
                {
                    entries.Add(resolved);
                }
            }
        }

        // The src/main and src/index fallback is used only when index.html yielded no entry. When
        // both files exist, both become entries.
        if (entries.Count == 0)
        {
            foreach (var name in new[] { "main", "index" })
            {
                var resolved = ResolveFile(Combine(root, "src/" + name), byPath);
                if (resolved is not null)
                {
                    entries.Add(resolved);
                }
            }
        }

        return entries;
    }

    private static string? Resolve(string fromFile, string specifier, string root, Dictionary<string, string> byPath)
    {
        // A query or hash is cut off first, so "./logo.svg?url" resolves as "./logo.svg".
        specifier = specifier.Split('?', '#')[0];
        if (specifier.StartsWith("./", StringComparison.Ordinal) || specifier.StartsWith("../", StringComparison.Ordinal))
        {
            // Relative to the importing file. From "web/src/pages/Home.tsx", "../lib/api" becomes
            // "web/src/lib/api" before extensions are tried.
            return ResolveFile(Combine(DirOf(fromFile), specifier), byPath);
        }

        if (specifier.StartsWith("@/", StringComparison.Ordinal) || specifier.StartsWith("~/", StringComparison.Ordinal))
        {
            return ResolveFile(Combine(root, "src/" + specifier[2..]), byPath);
        }

        if (specifier.StartsWith('/'))
        {
            return ResolveFile(Combine(root, specifier.TrimStart('/')), byPath);
        }

        // A bare name is a package unless the project resolves it from its own folders
        // (a baseUrl of src or of the package root).
        return ResolveFile(Combine(root, "src/" + specifier), byPath) ?? ResolveFile(Combine(root, specifier), byPath);
    }

    /// <summary>
    /// The lookup order is the exact key, then the base with each extension in ScriptExtensions
    /// order (so .tsx wins over .ts), then base/index with each extension. For example, "src/lib"
    /// tries "src/lib", "src/lib.tsx", …, then "src/lib/index.tsx".
    /// </summary>
    private static string? ResolveFile(string basePath, Dictionary<string, string> byPath)
    {
        if (byPath.ContainsKey(basePath))
        {
            return basePath;
        }

        foreach (var extension in ScriptExtensions)
        {
            if (byPath.ContainsKey(basePath + extension))
            {
                return basePath + extension;
            }
        }

        foreach (var extension in ScriptExtensions)
        {
            var index = basePath + "/index" + extension;
            if (byPath.ContainsKey(index))
            {
                return index;
            }
        }

        return null;
    }

    /// <summary>
    /// Declaration files, tests, configs and setupTests are never candidates, because nothing
    /// imports them yet the tooling still uses them.
    /// </summary>
    private static bool IsPrunableScript(string path)
    {
        var name = FileName(path);
        return ScriptExtensions.Any(extension => name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            && !name.EndsWith(".d.ts", StringComparison.OrdinalIgnoreCase)
            && !name.Contains(".test.", StringComparison.OrdinalIgnoreCase)
            && !name.Contains(".spec.", StringComparison.OrdinalIgnoreCase)
            && !name.Contains(".config.", StringComparison.OrdinalIgnoreCase)
            && !path.Contains("/__tests__/", StringComparison.OrdinalIgnoreCase)
            && !name.StartsWith("setupTests", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "." and empty segments are dropped, and ".." pops one segment. A ".." with nothing left to
    /// pop is ignored, so a path can never climb above the workspace root.
    /// </summary>
    private static string Combine(string baseDir, string relative)
    {
        var parts = new List<string>(string.IsNullOrEmpty(baseDir) ? [] : baseDir.Split('/'));
        foreach (var segment in relative.Split('/'))
        {
            if (segment is "" or ".")
            {
                continue;
            }

            if (segment == "..")
            {
                if (parts.Count > 0)
                {
                    parts.RemoveAt(parts.Count - 1);
                }

                continue;
            }

            parts.Add(segment);
        }

        return string.Join('/', parts);
    }

    private static string DirOf(string path)
    {
        var slash = path.LastIndexOf('/');
        return slash < 0 ? string.Empty : path[..slash];
    }

    private static string FileName(string path) => path[(path.LastIndexOf('/') + 1)..];

    private static string Norm(string path)
    {
        var value = path.Trim().Replace('\\', '/');
        while (value.StartsWith("./", StringComparison.Ordinal))
        {
            value = value[2..];
        }

        return value.TrimStart('/');
    }
}
