using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>One file of source under test, as the generation prompt shows it.</summary>
/// <param name="Path">Repository-relative path with forward slashes.</param>
/// <param name="Content">File text exactly as it is on disk.</param>
public sealed record UnitSource(
    string Path,
    string Content);

/// <summary>Reading and path discipline for what unit-test generation is allowed to see and write.</summary>
public static class UnitTestWorkspace
{
    /// <summary>
    /// Folders a writable path may not pass through.
    /// </summary>
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", "dist", "build", "out", "bin", "obj", "coverage",
        ".next", ".nuxt", ".garneto", ".venv", "venv", "__pycache__",
        ".pytest_cache", ".idea", ".vscode", "target", ".turbo", ".cache"
    };

    /// <summary>
    /// Sources imported with a relative path. Only relative imports are followed:
    /// a package import has no file of the project's to show.
    /// </summary>
    private static readonly Regex JsRelativeImport = new(
        "(?:from\\s+|import\\s*\\(\\s*|require\\s*\\(\\s*|import\\s+)['\"](\\.{1,2}/[^'\"]+)['\"]",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, System.TimeSpan.FromSeconds(1));

    /// <summary>
    /// Group 1 holds the leading dots and group 2 the dotted module, which may be empty as in "from
    /// . import x".
    /// </summary>
    private static readonly Regex PyRelativeImport = new(
        @"^\s*from\s+(\.+)([\w\.]*)\s+import\s",
        RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant, System.TimeSpan.FromSeconds(1));

    /// <summary>Suffixes tried when resolving a relative import to a file.</summary>
    private static readonly string[] JsResolveSuffixes =
    {
        "", ".ts", ".tsx", ".js", ".jsx", ".mjs", ".cjs",
        "/index.ts", "/index.tsx", "/index.js", "/index.jsx"
    };

    /// <summary>
    /// The source under test together with every source file it directly imports
    /// by relative path, up to a total size.
    /// </summary>
    public static IReadOnlyList<UnitSource> UnitContext(string root, string unitPath, int maxChars = 40_000)
    {
        string? full = Full(root, unitPath);
        // A path outside the root or a missing file gives an empty list, not an error.
        if (full is null || !File.Exists(full)) return System.Array.Empty<UnitSource>();
        string unit = File.ReadAllText(full);
        var sources = new List<UnitSource> { new(Normalise(unitPath), unit) };
        int total = unit.Length;
        foreach (string other in ImportsOf(root, full, unit))
        {
            string content = File.ReadAllText(other);
            // The budget stops at the first import that would overflow it, even if a later,
            // smaller one would still fit; the unit itself is always kept, whatever its size.
            if (total + content.Length > maxChars) break;
            sources.Add(new UnitSource(Relative(root, other), content));
            total += content.Length;
        }
        return sources;
    }

    private static IEnumerable<string> ImportsOf(string root, string unitFull, string text)
    {
        // The unit is seeded here so that an import of itself is never returned as another source.
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { Path.GetFullPath(unitFull) };
        string directory = Path.GetDirectoryName(unitFull)!;
        string rootFull = Path.GetFullPath(root);
        // The trailing separator keeps a sibling such as "repo2" from passing as inside "repo".
        string rootPrefix = rootFull.EndsWith(Path.DirectorySeparatorChar) ? rootFull : rootFull + Path.DirectorySeparatorChar;
        if (Path.GetExtension(unitFull).Equals(".py", System.StringComparison.OrdinalIgnoreCase))
        {
            foreach (Match m in PyRelativeImport.Matches(text))
            {
                string dir = directory;
                // Each leading dot past the first climbs one folder, so "from ..pkg import x"
                // resolves against the parent of the unit's folder; a climb that reaches the top
                // of the drive stays there.
                for (int i = 1; i < m.Groups[1].Value.Length; i++) dir = Path.GetDirectoryName(dir) ?? dir;
                string module = m.Groups[2].Value.Replace('.', Path.DirectorySeparatorChar);
                foreach (string candidate in new[] { Path.Combine(dir, module + ".py"), Path.Combine(dir, module, "__init__.py") })
                {
                    string full = Path.GetFullPath(candidate);
                    // Candidates that resolve outside the root, do not exist or were already taken
                    // are skipped; the first usable candidate ends the search, so "mod.py" wins
                    // over "mod/__init__.py".
                    if (!full.StartsWith(rootPrefix, System.StringComparison.OrdinalIgnoreCase) || !File.Exists(full) || !seen.Add(full))
                        continue;
                    yield return full;
                    break;
                }
            }
            // A Python unit is only scanned with the Python pattern, never the JavaScript one.
            yield break;
        }
        foreach (Match m in JsRelativeImport.Matches(text))
        {
            string specifier = m.Groups[1].Value;
            foreach (string suffix in JsResolveSuffixes)
            {
                // Suffixes run in array order, so an exact file wins over ".ts", and "x.ts" wins
                // over "x/index.ts".
                string full = Path.GetFullPath(Path.Combine(directory, specifier + suffix));
                if (!full.StartsWith(rootPrefix, System.StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) continue;
                // A file already taken ends the suffix search for this import, so a second import
                // of the same file adds nothing and no other suffix is tried for it.
                if (!seen.Add(full)) break;
                yield return full;
                break;
            }
        }
    }

    /// <summary>
    /// A new test file may be created: inside the repository, nothing already
    /// at it, and named like a test.
    /// </summary>
    public static bool MayCreateTest(string root, string relativePath) =>
        MayCreate(root, relativePath) && TestFirstGate.LooksLikeATestFile(Normalise(relativePath));

    /// <summary>
    /// An existing test file may be extended: it exists, lies inside the
    /// repository, and is named like a test.
    /// </summary>
    public static bool MayExtendTest(string root, string relativePath)
    {
        string? full = Full(root, relativePath);
        return full is not null && File.Exists(full) &&
               IsWorkspacePath(relativePath) && TestFirstGate.LooksLikeATestFile(Normalise(relativePath));
    }

    public static bool MayCreate(string root, string relativePath)
    {
        string? full = Full(root, relativePath);
        // Creation requires that nothing exists yet, so it never overwrites a file.
        return full is not null && !File.Exists(full) && IsWorkspacePath(relativePath);
    }

    /// <summary>
    /// Whether this path is test configuration: a runner's configuration file,
    /// or a project file that references the test SDK.
    /// </summary>
    public static bool IsTestConfiguration(string root, string relativePath)
    {
        if (IsTestConfiguration(relativePath)) return true;
        string file = Normalise(relativePath);

        // A project file counts when it references the test SDK.
        if (!file.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)) return false;
        string? full = Full(root, relativePath);
        if (full is null || !File.Exists(full)) return false;
        try
        {
            // This is a plain text search, so the SDK name in a comment also counts.
            return File.ReadAllText(full).Contains("Microsoft.NET.Test.Sdk", StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>Lexical form only, for callers that hold no root (tooling-setup paths).</summary>
    public static bool IsTestConfiguration(string relativePath)
    {
        string name = Path.GetFileName(Normalise(relativePath));
        // Only the file name is compared, so "conftest.py" in any folder counts.
        if (TestConfigurationNames.Contains(name, StringComparer.OrdinalIgnoreCase)) return true;
        return TestConfigurationPrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>File-name prefixes of runner configuration, whatever the extension.</summary>
    private static readonly string[] TestConfigurationPrefixes =
    {
        "vitest.config.", "vitest.setup.", "vitest.workspace.",
        "jest.config.", "jest.setup.", "setupTests.", "setup-tests.", "karma.conf.",
        "playwright.config.", ".mocharc"
    };

    private static readonly string[] TestConfigurationNames =
    {
        "pytest.ini", "conftest.py", "tox.ini"
    };

    /// <summary>
    /// Whether a path is one the kernel is willing to put text into at all:
    /// relative, free of <c>..</c>, and not inside a folder no test would live
    /// under.
    /// </summary>
    public static bool IsWorkspacePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath)) return false;
        string[] parts = Normalise(relativePath).Split('/');
        // Segments are matched whole, so "builder" passes while "build" does not; ".." is refused
        // here even where it would stay inside the root.
        return !parts.Any(segment => SkippedFolders.Contains(segment) || segment == "..");
    }

    internal static string? Full(string root, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath)) return null;
        string rootFull = Path.GetFullPath(root);
        string full = Path.GetFullPath(Path.Combine(rootFull, Normalise(relativePath).Replace('/', Path.DirectorySeparatorChar)));
        string prefix = rootFull.EndsWith(Path.DirectorySeparatorChar) ? rootFull : rootFull + Path.DirectorySeparatorChar;
        // The comparison ignores case on every platform, so on a case-sensitive file system a root
        // differing only in case still counts as a match.
        return full.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    internal static string Normalise(string relativePath) =>
        relativePath.Replace('\\', '/').TrimStart('/').Trim();

    private static string Relative(string root, string full) =>
        Path.GetRelativePath(root, full).Replace('\\', '/');
}
