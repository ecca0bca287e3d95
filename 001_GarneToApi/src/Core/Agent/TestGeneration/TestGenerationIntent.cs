namespace GarneTo.Api.Core.Agent.TestGeneration;

// The helpers used when a request is a WORK request to write tests: recognising such a request,
// resolving what the tests are for, proposing where the test file goes, and building the objective
// handed to the executor. They are PURE - the same sentence always resolves the same way.

using System.Text.RegularExpressions;

public static class TestGenerationIntent
{
    // "generate / write / add / create ... tests" - the verb is separated from the noun by up to 40
    // characters so "generate detailed unit tests for the router" reads naturally instead of needing
    // the noun hard-coded adjacent to the verb.
    private static readonly Regex GenerateTestsSignal = new(
        @"\b(write|generate|add|create|produce|scaffold|author|build\s+out|increase|improve)\b[^.\n]{0,40}?\b(unit\s+|integration\s+|e2e\s+|end[\s-]?to[\s-]?end\s+|functional\s+)?(tests|test\s+cases?|test\s+coverage|test\s+suite|test\s+file|test(?=\s+(?:for|covering|to\s+cover|that\s+cover|of|against|on)\b))\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // What the prompt names as the target: "for X", "covering X", "around X", "of X", "against X", "on
    // X". X is the rest of the sentence.
    private static readonly Regex TargetSignal = new(
        @"\b(for|covering|to\s+cover|around|of|against|on|to\s+test|exercising|that\s+cover(?:s|ing)?)\b\s+(?<target>.+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // A literal file path the user named outright - the strongest possible target, because it cannot
    // be ambiguous no matter what surrounds it.
    private static readonly Regex SourceFilePath = new(
        @"\b(?<path>[\w./\\-]+\.(cs|ts|tsx|js|jsx|py|java|go|rs|rb|php|kt|kts|cpp|cc|c|h|hpp|swift|scala|m|mm))\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // A code-looking identifier: a camelCase / PascalCase name, or snake_case / __dunder__ - pure
    // English words never carry those shapes, so this picks the SYMBOL out of
    // "routers.py run_query_with_session_auth", even though the prose beside it mentions "tests".
    private static readonly Regex CodeIdentifier = new(
        @"\b(?<id>[A-Za-z_][A-Za-z0-9_]*(?:[A-Z][A-Za-z0-9_]*|_[A-Za-z0-9_]+))\b",
        RegexOptions.Compiled);

    // A request to just RUN or FIX tests is not generating them, and must not be swallowed here.
    private static readonly Regex RunOrFixOnly = new(
        @"^\s*(please\s+)?(run|execute|fix|repair|debug|update|delete|remove|rename)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>True when the prompt is a request to WRITE tests. A prompt that starts by asking to run, fix,
    /// update, delete or rename is left alone.</summary>
    public static bool IsTestGenerationRequest(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return false;
        var scoped = prompt.Trim();
        // This check is anchored to the start of the prompt. "fix the parser and add tests" is
        // refused, while "add tests, then run them" still counts as generation.
        if (RunOrFixOnly.IsMatch(scoped)) return false;
        // The verb and the noun must sit in the same sentence, since a period or newline ends the
        // gap. A lone singular "test" counts only when followed by for, covering, of and similar
        // words. So "add a test for Foo" matches, but "add a test" alone does not.
        return GenerateTestsSignal.IsMatch(scoped);
    }

    /// <summary>The symbol or file the tests are FOR, or null when the prompt names no concrete target.</summary>
    public static string? ResolveTarget(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return null;
        var scoped = prompt.Trim();

        // A file path anywhere in the prompt beats any clause. "tests for the parser in
        // src/parse.ts" resolves to "src/parse.ts".
        var filePath = SourceFilePath.Match(scoped);
        if (filePath.Success) return filePath.Groups["path"].Value.Replace('\\', '/');

        // This is the leftmost match, so the earliest for/of/on in the sentence decides the
        // clause.
        var targetClause = TargetSignal.Match(scoped);
        if (targetClause.Success)
        {
            // Punctuation is trimmed before the article is stripped. "for the OrderRouter class."
            // becomes "OrderRouter class", and then the identifier "OrderRouter". "for the
            // router." has no identifier, so it returns "router".
            var candidate = targetClause.Groups["target"].Value.Trim().TrimEnd('.', '!', '?', ',', ';', ':');
            candidate = Regex.Replace(candidate, @"^(the|a|an|my|our|this|that)\s+", string.Empty, RegexOptions.IgnoreCase);
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                // Inside the clause, the symbol is usually still a code-looking IDENTIFIER rather than a
                // bare English word. Take that identifier as the target when one is there, otherwise the
                // whole clause.
                var identifier = CodeIdentifier.Match(candidate);
                // Shorter matches are ignored and the whole clause is returned instead. All-caps
                // words of three or more letters, such as "API", count as identifiers.
                return identifier.Success && identifier.Groups["id"].Value.Length >= 3
                    ? identifier.Groups["id"].Value
                    : candidate;
            }
        }

        // No usable "for X" clause: look at the whole prompt for a code-looking identifier and take the
        // most DISTINCTIVE one found anywhere. Longest wins, then FIRST appearance as the tie-break.
        return CodeIdentifier.Matches(scoped)
            .Select(m => m.Groups["id"].Value)
            .Where(id => id.Length >= 3)
            .OrderByDescending(id => id.Length)
            .FirstOrDefault();
    }

    // ---- Where the generated file goes, per stack --------------------------------------------------

    /// <summary>The path a test file gets for a source file: next to it, named by the stack's usual
    /// convention. Null when the source has no extension or a stack this does not know.</summary>
    public static string? ProposeTestFilePath(string? sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath)) return null;

        var cleaned = sourcePath.Replace('\\', '/').Trim();
        // A bare file name has no directory, so no prefix is added. "src/app/router.ts" splits
        // into "src/app" and "router.ts".
        var directory = cleaned.Contains('/') ? cleaned[..cleaned.LastIndexOf('/')] : string.Empty;
        var fileName = cleaned.Contains('/') ? cleaned[(cleaned.LastIndexOf('/') + 1)..] : cleaned;

        var extensionAt = fileName.LastIndexOf('.');
        // A position of zero or less rejects names with no dot and names whose only dot comes
        // first, such as ".env".
        if (extensionAt <= 0) return null;

        var stem = fileName[..extensionAt];
        // The extension is lowercased, so "Router.TS" proposes "Router.test.ts".
        var extension = fileName[(extensionAt + 1)..].ToLowerInvariant();
        var prefix = string.IsNullOrEmpty(directory) ? string.Empty : directory + "/";

        // A trailing dot leaves an empty extension. That, and extensions such as rs, cpp or swift,
        // fall to the null arm.
        return extension switch
        {
            "js" or "ts" or "jsx" or "tsx" or "mjs" or "cjs" =>
                // The `.test.` infix is what Jest and Vitest pick up by default.
                $"{prefix}{stem}.test.{extension}",
            "py" =>
                // pytest's default test_*.py collection, in the same directory so the source's imports
                // resolve with no new package configuration.
                $"{prefix}test_{stem}.py",
            "go" =>
                // `go test ./...` only runs `_test.go` files, and a test has to sit IN the package it
                // tests - so the same directory, never a separate tests/ folder.
                $"{prefix}{stem}_test.go",
            "cs" =>
                // <Name>Tests.cs, the usual .NET test class naming, next to the source.
                $"{prefix}{stem}Tests.cs",
            "kt" or "java" =>
                // JUnit's <ClassName>Test.<ext> naming, next to the source.
                $"{prefix}{stem}Test.{extension}",
            "php" =>
                // PHPUnit's default *Test.php naming.
                $"{prefix}{stem}Test.php",
            "rb" =>
                // Minitest's *_test.rb naming.
                $"{prefix}{stem}_test.rb",
            _ => null,
        };
    }

    /// <summary>The work objective for a generation request: it instructs the executor to read the real
    /// public API first, match the repository's test framework, write meaningful cases, run them, fix a
    /// wrong test but report a defect in the code as a finding, and report the real run result. Application
    /// code is out of scope.</summary>
    public static string BuildObjective(string originalPrompt, string? target)
    {
        // A blank or null target gives a generic subject instead of an empty pair of backticks.
        var subject = string.IsNullOrWhiteSpace(target)
            ? "the code the request refers to"
            : $"`{target}`";

        // originalPrompt must be non-null, because Trim is called on it. It is embedded inside
        // double quotes as it stands.
        return $"Write automated tests for {subject}. Original request: \"{originalPrompt.Trim()}\"\n\n"
             + "TEST-GENERATION LOOP — do all of this, in order:\n"
             + $"1. LOCATE: open and read the source under test ({subject}) so the tests exercise its REAL public surface — real method names, signatures and behaviour. Never invent an API you did not read.\n"
             + "2. DETECT THE FRAMEWORK: find how this repository already writes tests (its existing test project/folder and framework — e.g. xUnit/NUnit/MSTest, Jest/Vitest/Mocha, pytest/unittest, JUnit, Go testing, RSpec, cargo test). Match that framework, that folder layout, and that naming convention. Do NOT introduce a new test framework; if none exists, add the conventional one for this stack.\n"
             + "3. WRITE: create the test file(s) in the correct location with meaningful cases — happy path, edge cases, and error/boundary behaviour for the public members. Prefer several focused tests over one broad one.\n"
             + "4. VERIFY: build, then RUN the tests. When a test fails because the test itself is wrong, fix the test. When it fails because the code under test does not behave as it should, that is a FINDING: keep the test as it is and report the defect with its file and line.\n"
             + "5. REPORT HONESTLY: state which test framework you used, which files you created, and the actual run result (how many passed/failed, and which failures are findings). Never claim tests pass without having run them.\n\n"
             + "SCOPE: the deliverable is tests - test files, and new files the tests need. Never change application code in this run, even to fix a defect the tests reveal; report it instead.";
    }
}
