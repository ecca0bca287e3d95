namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// What a test-first run knows about test files: whether a path is named like a test, which
/// suite languages a file can belong to, and which existing test covers a source file.
/// </summary>
public sealed partial class TestFirstGate
{
    private static readonly string[] ScriptExtensions = [".ts", ".tsx", ".mts", ".cts", ".js", ".jsx", ".mjs", ".cjs"];

    /// <summary>
    /// Named like a test in one of the suites' languages: <c>x.test.ts</c>, <c>x.spec.js</c>, a
    /// script under <c>__tests__</c>, <c>test_x.py</c> / <c>x_test.py</c>, <c>XTests.cs</c> /
    /// <c>XTest.cs</c>, <c>x_test.go</c>, or a Rust file under <c>tests/</c>.
    /// </summary>
    public static bool LooksLikeATestFile(string relativePath)
    {
        var path = relativePath.Replace('\\', '/');
        var name = Path.GetFileName(path);
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name).ToLowerInvariant();
        return extension switch
        {
            ".py" => stem.StartsWith("test_", StringComparison.OrdinalIgnoreCase) || stem.EndsWith("_test", StringComparison.OrdinalIgnoreCase),
            ".cs" => stem.EndsWith("Tests", StringComparison.OrdinalIgnoreCase) || stem.EndsWith("Test", StringComparison.OrdinalIgnoreCase),
            ".go" => stem.EndsWith("_test", StringComparison.Ordinal),
            ".rs" => ("/" + path).Contains("/tests/", StringComparison.Ordinal),
            _ when ScriptExtensions.Contains(extension) =>
                stem.EndsWith(".test", StringComparison.OrdinalIgnoreCase) || stem.EndsWith(".spec", StringComparison.OrdinalIgnoreCase) ||
                ("/" + path).Contains("/__tests__/", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    /// <summary>The suite languages (as DeclaredTestSuite names them) a file's extension belongs to.</summary>
    public static IReadOnlyList<string> LanguagesOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".ts" or ".tsx" or ".mts" or ".cts" => ["typescript"],
        // A TypeScript project may hold plain script tests too.
        ".js" or ".jsx" or ".mjs" or ".cjs" => ["javascript", "typescript"],
        ".py" => ["python"],
        ".cs" => ["csharp"],
        ".go" => ["go"],
        ".rs" => ["rust"],
        _ => [],
    };

    /// <summary>
    /// The existing test file (workspace-relative, forward slashes) for a changed file: the file
    /// itself when it is a test, else the first conventional test name for it that exists in the
    /// suite's language, or null.
    /// </summary>
    public static string? TestOf(string workspaceRoot, string relativePath, string language)
    {
        var path = relativePath.Replace('\\', '/');
        if (LooksLikeATestFile(path)) return path;
        if (!LanguagesOf(path).Contains(language, StringComparer.OrdinalIgnoreCase)) return null;
        var directory = Path.GetDirectoryName(path)?.Replace('\\', '/') ?? "";
        var prefix = directory.Length == 0 ? "" : directory + "/";
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        string[] candidates = extension.ToLowerInvariant() switch
        {
            ".py" => [prefix + "test_" + stem + ".py", prefix + stem + "_test.py", "tests/test_" + stem + ".py"],
            ".go" => [prefix + stem + "_test.go"],
            ".cs" => [],
            _ => [prefix + stem + ".test" + extension, prefix + stem + ".spec" + extension, prefix + "__tests__/" + stem + ".test" + extension],
        };
        foreach (var candidate in candidates)
            if (File.Exists(Path.Combine(workspaceRoot, candidate))) return candidate;
        if (!extension.Equals(".cs", StringComparison.OrdinalIgnoreCase) || !Directory.Exists(workspaceRoot)) return null;
        // C# tests live in their own project, so the class's test is found by name anywhere.
        return Directory.EnumerateFiles(workspaceRoot, stem + "Tests.cs", SearchOption.AllDirectories)
            .Concat(Directory.EnumerateFiles(workspaceRoot, stem + "Test.cs", SearchOption.AllDirectories))
            .Select(file => Path.GetRelativePath(workspaceRoot, file).Replace('\\', '/'))
            .FirstOrDefault(file => !file.Split('/').Any(part => part is "bin" or "obj" or "node_modules" or ".git"));
    }
}
