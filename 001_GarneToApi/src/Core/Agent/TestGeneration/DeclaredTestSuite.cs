/*
 * Walks a workspace tree level by level and turns recognised project manifests into
 * DeclaredTestSuite records that say how to run each project's tests. Discover lists the files
 * once and dispatches each one by name to a From* builder. A builder reads its manifest and
 * returns null when the file is unreadable or declares no tests. Otherwise it asks FindExample for
 * a sample test file under the manifest's folder, using the same bounded, skip-aware enumeration.
 * Every stored path is relative to the workspace root and uses forward slashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Command plus Arguments form the run line, executed in WorkingDirectory. CompileArguments, when
/// set, is a separate build step for the same Command.
/// </summary>
public sealed record DeclaredTestSuite(
    string Framework,
    string Language,
    string Command,
    string Arguments,
    string WorkingDirectory,
    string ExampleTestPath,
    string? CompileArguments = null,
    IReadOnlyDictionary<string, string>? Environment = null,
    string? ProjectDirectory = null)
{
    /// <summary>
    /// .NET suites run from the root, so their WorkingDirectory is empty and ProjectDirectory
    /// supplies the project folder; other suites leave ProjectDirectory null and fall back.
    /// </summary>
    public string Home => ProjectDirectory ?? WorkingDirectory;

    /// <summary>Who the suite's tests belong to; set by <c>RepositoryTestInventory</c>.</summary>
    public TestOwnershipState Ownership { get; init; }

    /// <summary>The command line that runs the suite, as a proof names it.</summary>
    public string? VerificationCommand => $"{Command} {Arguments}".Trim();

    /// <summary>What makes two suites the same one: framework, language, home and the commands.</summary>
    public string Signature => $"{Framework}|{Language}|{Home}|{VerificationCommand}|{CompileArguments}";
}

public static class DeclaredTestSuiteDiscovery
{
    /// <summary>
    /// Folders matched here, case-insensitively, are never descended into, so a package.json inside
    /// node_modules never becomes a suite.
    /// </summary>
    private static readonly HashSet<string> SkipDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "dist", "build", "out", "bin", "obj", ".git", ".next", ".nuxt", ".svelte-kit", "vendor",
        "target", "__pycache__", ".venv", "venv", "env", "coverage", ".turbo", ".cache", ".gradle", ".idea", ".vs",
        ".vscode", "Pods", "DerivedData"
    };

    /// <summary>
    /// Order matters because the first declared dependency wins: a package listing both vitest and
    /// jest becomes vitest. The suffix is appended to "npm test", and the "--" hands the flags
    /// through npm to the runner, for example "npm test -- --run".
    /// </summary>
    private static readonly (string Dependency, string Framework, string ArgumentSuffix)[] JavaScriptRunners =
    [
        ("vitest", "vitest", " -- --run"),
        ("jest", "jest", " -- --watchAll=false --ci"),
        ("@playwright/test", "playwright", string.Empty),
        ("mocha", "mocha", string.Empty),
        ("ava", "ava", string.Empty),
        ("jasmine", "jasmine", string.Empty),
        ("node-tap", "tap", string.Empty)
    ];

    /// <summary>
    /// A blank or missing root gives an empty list. maxDepth counts directory levels below the
    /// root, which is level 0.
    /// </summary>
    public static IReadOnlyList<DeclaredTestSuite> Discover(
        string workspaceRoot,
        int maxDepth = 6,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
        {
            return Array.Empty<DeclaredTestSuite>();
        }

        // All files are gathered before any are parsed. Cancellation is checked during the walk
        // and again for each file.
        var files = EnumerateFiles(workspaceRoot, maxDepth, cancellationToken);
        var suites = new List<DeclaredTestSuite>();

        foreach (var path in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = Path.GetFileName(path);

            DeclaredTestSuite? suite = null;
            // Matching is by exact file name, apart from the .csproj suffix and the
            // requirements*.txt pattern, so each file reaches at most one builder.
            if (string.Equals(name, "package.json", StringComparison.OrdinalIgnoreCase))
            {
                suite = FromPackageJson(workspaceRoot, path);
            }
            else if (name.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
            {
                suite = FromCsproj(workspaceRoot, path);
            }
            else if (string.Equals(name, "pyproject.toml", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(name, "pytest.ini", StringComparison.OrdinalIgnoreCase))
            {
                suite = FromPython(workspaceRoot, path);
            }
            else if (IsRequirementsFile(name))
            {
                suite = FromRequirements(workspaceRoot, path);
            }
            else if (string.Equals(name, "go.mod", StringComparison.OrdinalIgnoreCase))
            {
                suite = FromGo(workspaceRoot, path);
            }
            else if (string.Equals(name, "Cargo.toml", StringComparison.OrdinalIgnoreCase))
            {
                suite = FromRust(workspaceRoot, path);
            }

            // Duplicates are keyed on framework and WorkingDirectory only, and the first one found
            // wins. Files arrive shallowest first. Example: a pyproject.toml and a
            // requirements.txt in one folder yield a single pytest suite. Every .NET suite has an
            // empty WorkingDirectory, so only the first xunit project found is kept.
            if (suite is not null
                && !suites.Any(existing => string.Equals(existing.Framework, suite.Framework, StringComparison.OrdinalIgnoreCase)
                                           && string.Equals(existing.WorkingDirectory, suite.WorkingDirectory, StringComparison.OrdinalIgnoreCase)))
            {
                suites.Add(suite);
            }
        }

        return suites;
    }

    private static bool IsRequirementsFile(string name)
    {
        // requirements.txt, requirements-dev.txt, requirements_dev.txt etc.
        return name.StartsWith("requirements", StringComparison.OrdinalIgnoreCase)
               && name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
    }

    private static DeclaredTestSuite? FromRequirements(string root, string requirementsPath)
    {
        // Only claim a test suite when requirements actually declare pytest.
        string[] lines;
        try
        {
            lines = File.ReadAllLines(requirementsPath);
        }
        catch
        {
            return null;
        }

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            // Lines starting with '-' are pip options such as "-r other.txt" or "-e .", not
            // package names.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith('-'))
            {
                continue;
            }

            // Requirement names may be followed by extras, markers, version specifiers.
            var end = 0;
            // Stops at the first character that cannot be part of a name, such as '[', '=', '<',
            // ';' or a space. Example: "pytest-cov>=4" yields "pytest-cov", which does not match.
            while (end < line.Length
                   && (char.IsLetterOrDigit(line[end]) || line[end] is '-' or '.' or '_'))
            {
                end++;
            }

            // Normalising '_' and '.' to '-' lets "pytest_xdist" compare as "pytest-xdist". A bare
            // "pytest" is unchanged either way.
            var name = line[..end].Replace('_', '-').Replace('.', '-');
            if (string.Equals(name, "pytest", StringComparison.OrdinalIgnoreCase))
            {
                return PythonSuite(root, requirementsPath);
            }
        }

        return null;
    }

    /// <summary>
    /// A suite is claimed only when scripts.test is a non-blank string and a known runner appears
    /// among the dependencies. Malformed JSON gives null.
    /// </summary>
    private static DeclaredTestSuite? FromPackageJson(string root, string manifestPath)
    {
        JsonElement manifest;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            // The element is cloned because the JsonDocument is disposed when the try block ends,
            // and an uncloned element would no longer be readable.
            manifest = document.RootElement.Clone();
        }
        catch
        {
            return null;
        }

        if (manifest.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!manifest.TryGetProperty("scripts", out var scripts)
            || scripts.ValueKind != JsonValueKind.Object
            || !scripts.TryGetProperty("test", out var test)
            || test.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(test.GetString()))
        {
            return null;
        }

        var declared = CollectDependencyNames(manifest);
        var runner = JavaScriptRunners.FirstOrDefault(candidate => declared.Contains(candidate.Dependency));
        // When no runner matches, FirstOrDefault returns the default tuple, whose Dependency is
        // null.
        if (runner.Dependency is null)
        {
            return null;
        }

        var directory = RelativeDirectory(root, manifestPath);
        // TypeScript is chosen when the typescript package is declared or a tsconfig.json sits in
        // the package folder.
        var language = DeclaresTypeScript(root, directory, declared) ? "typescript" : "javascript";
        return new DeclaredTestSuite(runner.Framework, language, "npm", "test" + runner.ArgumentSuffix,
            directory, FindExample(root, directory, IsJavaScriptTestFile));
    }

    private static DeclaredTestSuite? FromCsproj(string root, string projectPath)
    {
        string contents;
        try
        {
            contents = File.ReadAllText(projectPath);
        }
        catch
        {
            return null;
        }

        // This is a plain substring test on the raw project text, with no XML parsing.
        if (!contents.Contains("Microsoft.NET.Test.Sdk", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The first match wins, so text mentioning both xunit and NUnit is labelled xunit.
        // Anything else with the test SDK falls back to "dotnet test".
        var framework = contents.Contains("xunit", StringComparison.OrdinalIgnoreCase) ? "xunit"
            : contents.Contains("NUnit", StringComparison.OrdinalIgnoreCase) ? "nunit"
            : contents.Contains("MSTest", StringComparison.OrdinalIgnoreCase) ? "mstest"
            : "dotnet test";

        var projectRelative = RelativePath(root, projectPath);
        var directory = RelativeDirectory(root, projectPath);
        // The command runs from the root against the quoted relative project path, for example
        // test "tests/App.Tests/App.Tests.csproj". The build arguments target the same path.
        return new DeclaredTestSuite(framework, "csharp", "dotnet", $"test \"{projectRelative}\"",
            string.Empty,
            FindExample(root, directory, path => path.EndsWith("Tests.cs", StringComparison.OrdinalIgnoreCase)),
            $"build \"{projectRelative}\"", ProjectDirectory: directory);
    }

    /// <summary>
    /// pytest.ini counts on its own, while pyproject.toml must mention "pytest" somewhere in its
    /// text, case-insensitively.
    /// </summary>
    private static DeclaredTestSuite? FromPython(string root, string markerPath)
    {
        var fileName = Path.GetFileName(markerPath);
        if (!string.Equals(fileName, "pytest.ini", StringComparison.OrdinalIgnoreCase))
        {
            string contents;
            try
            {
                contents = File.ReadAllText(markerPath);
            }
            catch
            {
                return null;
            }

            if (!contents.Contains("pytest", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
        }

        return PythonSuite(root, markerPath);
    }

    private static DeclaredTestSuite PythonSuite(string root, string markerPath)
    {
        var directory = RelativeDirectory(root, markerPath);
        return new DeclaredTestSuite("pytest", "python", "python", "-m pytest",
            directory, FindExample(root, directory, IsPythonTestFile));
    }

    /// <summary>
    /// go.mod is never read, so every module found yields a suite that runs "go test ./..." from
    /// its folder.
    /// </summary>
    private static DeclaredTestSuite FromGo(string root, string modPath)
    {
        var directory = RelativeDirectory(root, modPath);
        return new DeclaredTestSuite("go test", "go", "go", "test ./...",
            directory,
            FindExample(root, directory, path => path.EndsWith("_test.go", StringComparison.OrdinalIgnoreCase)));
    }

    private static DeclaredTestSuite FromRust(string root, string cargoPath)
    {
        var directory = RelativeDirectory(root, cargoPath);
        // A Rust example must be an .rs file under some "tests" folder, so unit tests inside src
        // are never chosen.
        return new DeclaredTestSuite("cargo test", "rust", "cargo", "test",
            directory,
            FindExample(root, directory, path => path.EndsWith(".rs", StringComparison.OrdinalIgnoreCase)
                                                  && path.Replace('\\', '/').Contains("/tests/", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Builds the case-insensitive union of names from the three dependency sections. A section
    /// that is missing or is not an object is ignored.
    /// </summary>
    private static HashSet<string> CollectDependencyNames(JsonElement manifest)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var section in new[] { "devDependencies", "dependencies", "peerDependencies" })
        {
            if (manifest.TryGetProperty(section, out var dependencies)
                && dependencies.ValueKind == JsonValueKind.Object)
            {
                foreach (var dependency in dependencies.EnumerateObject())
                {
                    names.Add(dependency.Name);
                }
            }
        }

        return names;
    }

    private static bool DeclaresTypeScript(string root, string directory, HashSet<string> dependencies)
    {
        if (dependencies.Contains("typescript"))
        {
            return true;
        }

        var fullDirectory = string.IsNullOrEmpty(directory)
            ? root
            : Path.Combine(root, directory.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(Path.Combine(fullDirectory, "tsconfig.json"));
    }

    /// <summary>
    /// Example: "app.test.tsx" has the stem "app.test" and matches. "util.js" matches only when its
    /// path runs through a __tests__ folder.
    /// </summary>
    private static bool IsJavaScriptTestFile(string path)
    {
        var name = Path.GetFileName(path);
        string[] extensions = [".ts", ".tsx", ".js", ".jsx", ".mts", ".cts"];
        if (!extensions.Any(extension => name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var stem = Path.GetFileNameWithoutExtension(name);
        return stem.EndsWith(".test", StringComparison.OrdinalIgnoreCase)
               || stem.EndsWith(".spec", StringComparison.OrdinalIgnoreCase)
               || path.Replace('\\', '/').Contains("/__tests__/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches test_*.py and *_test.py, case-insensitively.
    /// </summary>
    private static bool IsPythonTestFile(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        return path.EndsWith(".py", StringComparison.OrdinalIgnoreCase)
               && (stem.StartsWith("test_", StringComparison.OrdinalIgnoreCase)
                   || stem.EndsWith("_test", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Searches up to six levels below the suite folder and returns the first match in level order,
    /// so the shallowest test file wins. The result is relative to the workspace root, not to the
    /// suite folder.
    /// </summary>
    private static string? FindExample(string root, string directory, Func<string, bool> isTestFile)
    {
        var fullDirectory = string.IsNullOrEmpty(directory)
            ? root
            : Path.Combine(root, directory.Replace('/', Path.DirectorySeparatorChar));
        if (!Directory.Exists(fullDirectory))
        {
            return null;
        }

        foreach (var path in EnumerateFiles(fullDirectory, 6))
        {
            if (isTestFile(path))
            {
                return RelativePath(root, path);
            }
        }

        return null;
    }

    /// <summary>
    /// Breadth-first walk. A directory whose files cannot be listed is dropped along with its
    /// subtree. Directories at maxDepth still have their files listed but are not expanded further.
    /// </summary>
    private static List<string> EnumerateFiles(
        string root,
        int maxDepth,
        CancellationToken cancellationToken = default)
    {
        var results = new List<string>();
        var pending = new Queue<(string Path, int Depth)>();
        pending.Enqueue((root, 0));

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (current, depth) = pending.Dequeue();
            try
            {
                results.AddRange(Directory.EnumerateFiles(current));
            }
            catch
            {
                continue;
            }

            if (depth >= maxDepth)
            {
                continue;
            }

            try
            {
                foreach (var child in Directory.EnumerateDirectories(current))
                {
                    var name = Path.GetFileName(child);
                    // Any dot-prefixed folder, such as ".github", is skipped as well.
                    if (SkipDirectories.Contains(name) || name.StartsWith('.'))
                    {
                        continue;
                    }

                    pending.Enqueue((child, depth + 1));
                }
            }
            catch
            {
                // Unreadable directories are skipped.
            }
        }

        return results;
    }

    /// <summary>
    /// Uses forward slashes on every platform, so the stored paths compare the same everywhere.
    /// </summary>
    private static string RelativePath(string root, string path)
        => Path.GetRelativePath(root, path).Replace('\\', '/');

    private static string RelativeDirectory(string root, string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (string.IsNullOrEmpty(directory))
        {
            return string.Empty;
        }

        var relative = Path.GetRelativePath(root, directory).Replace('\\', '/');
        // The root itself maps to an empty string rather than ".", which callers treat as "use the
        // root directly".
        return relative == "." ? string.Empty : relative;
    }
}
