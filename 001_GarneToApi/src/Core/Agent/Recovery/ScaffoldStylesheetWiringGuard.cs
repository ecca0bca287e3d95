/*
 * Finds stylesheets that nothing loads and returns edits that add side-effect imports of them to
 * an entry script. Paths are normalized into a case-insensitive map. Reachability starts from
 * quoted .css strings in scripts and href attributes in HTML, then grows through repeated @import
 * passes until no new stylesheet is reached. Each orphan is then mapped to its nearest package
 * root, FindEntry picks that root's entry script, and RelativeSpecifier builds the import path.
 * InsertImports places the new lines after the entry's leading import block, and ordinal sorting
 * keeps the edit list stable for the same input.
 */
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Whole-project check over a frontend scaffold's reference graph. Every written stylesheet
/// must be reached from one of three places: a script, an HTML page, or the @import of a
/// stylesheet that is itself reached. An orphaned stylesheet type-checks and ships, then the
/// page renders with user-agent styles only.
///
/// A project with no declared frontend package has no browser build to check. That means no
/// package.json at any depth, and in that case nothing is returned.
///
/// A .module.css is bundler input. It is consumed through its named exports and is not part of
/// the cascade, so it is never counted or wired.
///
/// Orphans are grouped by their owning package root. Each root's entry is found in one of two
/// ways: from its index.html, when that file references a script directly, or from the
/// main.*/index.* naming convention. If a root has no entry file, its orphans are left as they
/// are.
/// </summary>
public static class ScaffoldStylesheetWiringGuard
{
    private static readonly string[] ScriptExtensions = [".ts", ".tsx", ".js", ".jsx", ".mjs", ".cjs"];

    /// <summary>
    /// Matches any quoted string ending in .css, not only import statements, and leaves a ?query or
    /// #fragment suffix out of the captured path; for example, import './a.css?inline' captures
    /// ./a.css.
    /// </summary>
    private static readonly Regex JsCssReference = new(
        @"['""]([^'""]+\.css)(?:[?#][^'""]*)?['""]",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Case-insensitive, so HREF= also matches; it reads any href ending in .css, whatever element
    /// holds it.
    /// </summary>
    private static readonly Regex HtmlCssLink = new(
        @"href\s*=\s*['""]([^'""]+\.css)(?:[?#][^'""]*)?['""]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The path must be quoted, either bare or inside url(...); the same query or fragment suffix
    /// is left out of the capture.
    /// </summary>
    private static readonly Regex CssImport = new(
        @"@import\s+(?:url\()?['""]([^'""]+\.css)(?:[?#][^'""]*)?['""]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Order is priority: FindEntry tries every main.* name before any index.* name, and .tsx
    /// before .js within each group.
    /// </summary>
    private static readonly string[] EntryNames =
        ["main.tsx", "main.jsx", "main.ts", "main.js", "index.tsx", "index.jsx", "index.ts", "index.js"];

    public static IReadOnlyList<ScaffoldFileEdit> EnsureStylesheetsImported(
        IReadOnlyList<ScaffoldFileSnapshot> files)
    {
        if (files.Count == 0) return Array.Empty<ScaffoldFileEdit>();

        // Normalizing makes a\b.css and /a/b.css both a/b.css; with case-insensitive keys, a later
        // file whose path differs only in case replaces the earlier content, and null content is
        // read as empty.
        var byPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files) byPath[Norm(file.RelativePath)] = file.Content ?? string.Empty;

        // A package.json at the top level yields the empty string as its directory, which
        // LongestPackageRoot treats as containing every path.
        var packageDirs = byPath.Keys
            .Where(p =>
                p.Equals("package.json", StringComparison.OrdinalIgnoreCase)
                || p.EndsWith("/package.json", StringComparison.OrdinalIgnoreCase))
            .Select(DirOf)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (packageDirs.Count == 0) return Array.Empty<ScaffoldFileEdit>();

        var cssFiles = byPath.Keys
            .Where(p => p.EndsWith(".css", StringComparison.OrdinalIgnoreCase)
                        && !p.EndsWith(".module.css", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (cssFiles.Length == 0) return Array.Empty<ScaffoldFileEdit>();

        var scriptFiles = byPath.Keys.Where(IsScript).ToArray();
        var htmlFiles = byPath.Keys.Where(p => p.EndsWith(".html", StringComparison.OrdinalIgnoreCase)).ToArray();

        // Only members of cssFiles are ever added, so a .module.css or a file not in the snapshot
        // never counts as wired.
        var wired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var script in scriptFiles)
        {
            AddResolvedReferences(script, byPath[script], JsCssReference, packageDirs, cssFiles, wired);
        }

        foreach (var html in htmlFiles)
        {
            AddResolvedReferences(html, byPath[html], HtmlCssLink, packageDirs, cssFiles, wired);
        }

        // Only stylesheets already reached contribute their @imports. The set only grows and is
        // bounded by cssFiles, so the loop ends; for main.tsx → a.css → b.css → c.css, each pass
        // reaches at least one more file until a pass adds none.
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var css in cssFiles)
            {
                if (!wired.Contains(css)) continue;
                var before = wired.Count;
                AddResolvedReferences(css, byPath[css], CssImport, packageDirs, cssFiles, wired);
                if (wired.Count != before) changed = true;
            }
        }

        var orphaned = cssFiles
            .Where(css => !wired.Contains(css))
            .OrderBy(c => c, StringComparer.Ordinal)
            .ToArray();
        if (orphaned.Length == 0) return Array.Empty<ScaffoldFileEdit>();

        var specifiersByEntry = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var css in orphaned)
        {
            // With package.json at the top and in web/, the orphan web/src/x.css belongs to web,
            // not to the top-level root.
            var packageRoot = LongestPackageRoot(css, packageDirs);
            var entry = FindEntry(packageRoot, byPath, scriptFiles);
            // This package has no entry, so the orphan is left as it is and produces no edit.
            if (entry is null) continue;

            if (!specifiersByEntry.TryGetValue(entry, out var specifiers))
            {
                specifiers = [];
                specifiersByEntry[entry] = specifiers;
            }

            specifiers.Add(RelativeSpecifier(entry, css));
        }

        var edits = new List<ScaffoldFileEdit>();
        foreach (var (entry, specifiers) in specifiersByEntry.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var updated = InsertImports(byPath[entry], specifiers);
            // Null means every specifier was already quoted in the entry; an unchanged string
            // would be an empty edit.
            if (updated is not null && updated != byPath[entry])
            {
                edits.Add(new ScaffoldFileEdit(entry, updated));
            }
        }

        return edits;
    }

    /// <summary>
    /// Compares each resolved match case-insensitively against cssFiles and marks the stylesheet it
    /// finds; references that resolve to nothing in cssFiles are ignored.
    /// </summary>
    private static void AddResolvedReferences(
        string fromFile,
        string content,
        Regex pattern,
        HashSet<string> packageDirs,
        IReadOnlyCollection<string> cssFiles,
        HashSet<string> wired)
    {
        foreach (Match match in pattern.Matches(content))
        {
            var resolved = ResolveSpecifier(fromFile, match.Groups[1].Value, packageDirs);
            if (resolved is null) continue;

            foreach (var css in cssFiles)
            {
                if (!css.Equals(resolved, StringComparison.OrdinalIgnoreCase)) continue;

                wired.Add(css);
                break;
            }
        }
    }

    /// <summary>
    /// Returns null for empty, http(s) and protocol-relative specifiers. A leading slash is
    /// resolved from the referring file's package root, so /src/a.css in web/index.html gives
    /// web/src/a.css; any other specifier is joined to the referring file's directory.
    /// </summary>
    private static string? ResolveSpecifier(string fromFile, string specifier, HashSet<string> packageDirs)
    {
        var trimmed = specifier.Trim();
        if (trimmed.Length == 0) return null;
        if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("//", StringComparison.Ordinal))
        {
            return null;
        }

        if (trimmed.StartsWith('/'))
        {
            var root = LongestPackageRoot(fromFile, packageDirs);
            return Combine(root, trimmed.TrimStart('/'));
        }

        return Combine(DirOf(fromFile), trimmed);
    }

    /// <summary>
    /// First tries the first &lt;script src&gt; in the root's index.html, joined to the package
    /// root even when written relatively, and accepts it only if it is a script in the snapshot.
    /// Otherwise it walks EntryNames and takes the shallowest match, then the first in ordinal
    /// order. So web/src/main.tsx beats web/index.ts, and web/main.tsx beats web/src/main.tsx.
    /// </summary>
    private static string? FindEntry(
        string packageRoot,
        IReadOnlyDictionary<string, string> byPath,
        IReadOnlyCollection<string> scriptFiles)
    {
        var prefix = packageRoot.Length == 0 ? string.Empty : packageRoot + "/";
        var indexHtml = prefix + "index.html";
        if (byPath.TryGetValue(indexHtml, out var body))
        {
            var script = Regex.Match(body,
                "<script[^>]*\\ssrc\\s*=\\s*['\"]([^'\"]+)['\"]", RegexOptions.IgnoreCase);
            if (script.Success)
            {
                var candidate = Combine(packageRoot, script.Groups[1].Value.TrimStart('/'));
                if (IsScript(candidate) && byPath.ContainsKey(candidate)) return candidate;
            }
        }

        // An empty root is the top-level package, which takes every script, including those under
        // nested packages.
        var inPackage = scriptFiles
            .Where(p => packageRoot.Length == 0
                        || p.Equals(packageRoot, StringComparison.OrdinalIgnoreCase)
                        || p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        foreach (var name in EntryNames)
        {
            var candidate = inPackage
                .Where(p => FileName(p).Equals(name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Count(ch => ch == '/'))
                .ThenBy(p => p, StringComparer.Ordinal)
                .FirstOrDefault();
            if (candidate is not null) return candidate;
        }

        return null;
    }

    /// <summary>
    /// A specifier already present anywhere in the file, in single or double quotes, counts as
    /// imported. The scan runs on \n line endings, and the whole file goes back to CRLF if any CRLF
    /// was present.
    /// </summary>
    private static string? InsertImports(string content, IReadOnlyList<string> specifiers)
    {
        var hadCrlf = content.Contains("\r\n", StringComparison.Ordinal);
        var normalized = content.Replace("\r\n", "\n");
        var lines = normalized.Split('\n').ToList();
        var toAdd = specifiers
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(spec => !normalized.Contains($"'{spec}'", StringComparison.Ordinal)
                           && !normalized.Contains($"\"{spec}\"", StringComparison.Ordinal))
            .Select(spec => $"import '{spec}'")
            .ToArray();
        if (toAdd.Length == 0) return null;

        // insertAt ends one line past the last line of the first import block; with no import it
        // stays 0, so the new lines go at the top.
        var insertAt = 0;
        var openImport = false;
        for (var i = 0; i < lines.Count; i++)
        {
            if (openImport)
            {
                // An import statement spanning several lines ends on the line that carries its
                // quoted module specifier.
                if (lines[i].Contains('\'') || lines[i].Contains('"'))
                {
                    openImport = false;
                    insertAt = i + 1;
                }
            }
            else if (Regex.IsMatch(lines[i], @"^\s*import\b"))
            {
                insertAt = i + 1;
                openImport = !lines[i].Contains('\'') && !lines[i].Contains('"');
            }
            else if (insertAt > 0 && lines[i].Trim().Length > 0)
            {
                break;
            }
        }

        lines.InsertRange(insertAt, toAdd);
        var joined = string.Join("\n", lines);
        return hadCrlf ? joined.Replace("\n", "\r\n") : joined;
    }

    /// <summary>
    /// Skips the leading folders the entry and the orphan share, climbs out of the rest of the
    /// entry's folder, then descends. Entry web/src/main.tsx with orphan web/styles/app.css shares
    /// one segment and gives ../styles/app.css; with web/src/index.css it gives ./index.css.
    /// </summary>
    private static string RelativeSpecifier(string entry, string orphan)
    {
        var entryDir = DirOf(entry);
        var entrySegments = entryDir.Length == 0
            ? Array.Empty<string>()
            : entryDir.Split('/');
        var orphanSegments = orphan.Split('/');

        var common = 0;
        // The orphan's last segment is its file name, so it never counts as a shared folder.
        while (common < entrySegments.Length
               && common < orphanSegments.Length - 1
               && entrySegments[common].Equals(orphanSegments[common], StringComparison.OrdinalIgnoreCase))
        {
            common++;
        }

        var ups = entrySegments.Length - common;
        var parts = new List<string>();
        for (var i = 0; i < ups; i++) parts.Add("..");
        parts.AddRange(orphanSegments.Skip(common));

        var relative = string.Join("/", parts);
        return relative.StartsWith('.') ? relative : "./" + relative;
    }

    /// <summary>
    /// A root contains a path only on a segment boundary, so web does not contain webapp/x.css;
    /// when no root contains the path, the empty string comes back.
    /// </summary>
    private static string LongestPackageRoot(string path, HashSet<string> packageDirs)
    {
        var best = string.Empty;
        foreach (var root in packageDirs)
        {
            var contains = root.Length == 0
                           || path.Equals(root, StringComparison.OrdinalIgnoreCase)
                           || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
            if (contains && root.Length >= best.Length)
            {
                best = root;
            }
        }

        return best;
    }

    private static bool IsScript(string path) =>
        ScriptExtensions.Any(ext => path.EndsWith(ext, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A .. that would climb above the top level is dropped, so Combine("", "../a.css") gives
    /// a.css.
    /// </summary>
    private static string Combine(string baseDir, string relative)
    {
        var stack = new List<string>();
        if (baseDir.Length > 0) stack.AddRange(baseDir.Split('/', StringSplitOptions.RemoveEmptyEntries));

        foreach (var segment in relative.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".") continue;
            if (segment == "..")
            {
                if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
            }
            else
            {
                stack.Add(segment);
            }
        }

        return string.Join("/", stack);
    }

    private static string DirOf(string path)
    {
        var index = path.LastIndexOf('/');
        return index < 0 ? string.Empty : path[..index];
    }

    private static string FileName(string path)
    {
        var index = path.LastIndexOf('/');
        return index < 0 ? path : path[(index + 1)..];
    }

    private static string Norm(string path) => path.Trim().Replace('\\', '/').TrimStart('/');
}
