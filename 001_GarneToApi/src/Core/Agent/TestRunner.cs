/*
 * Chooses and runs `dotnet test` for the test projects affected by a set of changed files, then
 * reports the outcome as a TestSummary. RunAsync normalizes the changed paths and asks the
 * discovery service for impacted tests and projects. It builds one targeted command per project,
 * filtered to the impacted test classes, and runs the commands in sequence through the command
 * executor. Each run is parsed from its TRX file first, then from the structured console parser,
 * then from regexes on raw output. If every targeted run passes and RunBroaderTests is set,
 * unfiltered runs of the same projects follow. Failures are then deduplicated, ranked by their
 * relation to the changed files, capped, and turned into fix suggestions.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent.Diagnostics;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Core.Agent;

public sealed class TestRunner : ITestRunner
{
    /// <summary>
    /// Matches console lines such as "  Failed Ns.Class.Method [12 ms]" and captures the name
    /// without the bracketed suffix; Multiline lets ^ and $ anchor at each line rather than at the
    /// whole output.
    /// </summary>
    private static readonly Regex DotNetFailureLineRegex = new(
        pattern: @"^\s*Failed\s+(?<name>[^\[]+?)\s*(?:\[[^\]]+\])?\s*$",
        options: RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Multiline);

    /// <summary>
    /// Matches the "Total tests: N" form, which ParseTestsRunFromOutput tries first.
    /// </summary>
    private static readonly Regex DotNetTotalTestsRegex = new(
        pattern: @"Total\s+tests:\s*(?<total>\d+)",
        options: RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches the shorter "Total: N" form; it needs the colon right after "Total", so it does not
    /// also match "Total tests:".
    /// </summary>
    private static readonly Regex DotNetSummaryTotalRegex = new(
        pattern: @"Total:\s*(?<total>\d+)",
        options: RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly Regex StackTraceFileRegex = new(
        pattern: @"\sin\s(?<file>.+):line\s\d+",
        options: RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private readonly IRepositoryIndexService _repositoryIndexService;
    private readonly ITestDiscoveryService _testDiscoveryService;
    private readonly IValidationCommandExecutor _commandExecutor;
    private readonly TestExecutionOptions _options;
    private readonly ILogger<TestRunner> _logger;

    public TestRunner(
        IRepositoryIndexService repositoryIndexService,
        ITestDiscoveryService testDiscoveryService,
        IValidationCommandExecutor commandExecutor,
        IOptions<TestExecutionOptions> options,
        ILogger<TestRunner> logger)
    {
        _repositoryIndexService = repositoryIndexService;
        _testDiscoveryService = testDiscoveryService;
        _commandExecutor = commandExecutor;
        // Options are read once here, so the limits and switches stay fixed for the life of this
        // instance.
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Returns null only when the feature is disabled or no usable changed path remains; every
    /// other early exit returns a successful summary with zero tests run.
    /// </summary>
    public async Task<TestSummary?> RunAsync(
        IReadOnlyList<string> changedFiles,
        CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled)
        {
            return null;
        }

        // Trims, converts backslashes and drops leading slashes, so " \src\A.cs" becomes
        // "src/A.cs"; blank entries are removed and entries differing only in case collapse to
        // one.
        var normalizedChangedFiles = changedFiles
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (normalizedChangedFiles.Length == 0)
        {
            return null;
        }

        var snapshot = _repositoryIndexService.GetSnapshot();
        // Without an existing repository root there is nowhere to run or write results, so this
        // reports success with nothing run.
        if (string.IsNullOrWhiteSpace(snapshot.RootPath) || !Directory.Exists(snapshot.RootPath))
        {
            return new TestSummary
            {
                Success = true,
                TestsRun = 0,
                Failures = Array.Empty<TestFailure>()
            };
        }

        var impact = _testDiscoveryService.Discover(normalizedChangedFiles);
        if (impact.ImpactedTests.Count == 0)
        {
            return new TestSummary
            {
                Success = true,
                TestsRun = 0,
                Failures = Array.Empty<TestFailure>(),
                ImpactedTests = Array.Empty<string>(),
                SuggestedFixes = Array.Empty<string>(),
                Commands = Array.Empty<TestCommandExecution>()
            };
        }

        // The project list is capped at MaxTargetedProjects, and Math.Max keeps at least one
        // project; a setting of 0 still runs the first project.
        var targetProjects = impact.ImpactedTestProjects
            .Select(NormalizePath)
            .Where(project => !string.IsNullOrWhiteSpace(project))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, _options.MaxTargetedProjects))
            .ToArray();
        if (targetProjects.Length == 0)
        {
            return new TestSummary
            {
                Success = true,
                TestsRun = 0,
                Failures = Array.Empty<TestFailure>(),
                ImpactedTests = impact.ImpactedTests,
                SuggestedFixes = Array.Empty<string>(),
                Commands = Array.Empty<TestCommandExecution>()
            };
        }

        // Each run writes its TRX files to its own timestamped folder under .garneto/test-results
        // in the repository root; the millisecond format keeps folder names sortable by time.
        var runDirectory = Path.Combine(
            snapshot.RootPath,
            ".garneto",
            "test-results",
            DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmssfff"));
        // The folder must exist before the commands start, because each command's TRX logger is
        // pointed at it.
        Directory.CreateDirectory(runDirectory);

        // The normalized set is used only for directory matching when building filters; the parser
        // below still receives impact.ImpactedTests as discovered.
        var impactedTests = impact.ImpactedTests
            .Select(NormalizePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var targetedSpecs = BuildTargetedSpecs(targetProjects, impactedTests, runDirectory, snapshot.RootPath);
        if (targetedSpecs.Count == 0)
        {
            return new TestSummary
            {
                Success = true,
                TestsRun = 0,
                Failures = Array.Empty<TestFailure>(),
                ImpactedTests = impact.ImpactedTests,
                SuggestedFixes = Array.Empty<string>(),
                Commands = Array.Empty<TestCommandExecution>()
            };
        }

        // These accumulators are shared by the targeted loop and the broader loop, so counts and
        // failures from both passes end up in one summary.
        var commandResults = new List<TestCommandExecution>(targetedSpecs.Count);
        var failures = new List<TestFailure>();
        var testsRun = 0;
        var targetedSuccess = true;

        foreach (var spec in targetedSpecs)
        {
            // Cancellation is checked before each command starts; the token is also passed to the
            // executor for the command already running.
            cancellationToken.ThrowIfCancellationRequested();
            _logger.LogInformation(
                "Running targeted tests. project={Project} command={Command}",
                spec.ProjectPath,
                $"dotnet {spec.Arguments}");

            var execution = await _commandExecutor.ExecuteAsync(
                tool: "test",
                fileName: "dotnet",
                arguments: spec.Arguments,
                workingDirectory: spec.WorkingDirectory,
                timeoutSeconds: _options.CommandTimeoutSeconds,
                maxOutputChars: _options.MaxOutputChars,
                cancellationToken: cancellationToken);

            var parsed = ParseDotNetResult(spec, execution, snapshot.RootPath, impact.ImpactedTests);
            testsRun += parsed.TestsRun;
            failures.AddRange(parsed.Failures);
            commandResults.Add(new TestCommandExecution
            {
                Command = execution.Command,
                WorkingDirectory = execution.WorkingDirectory,
                ExitCode = execution.ExitCode,
                TestsRun = parsed.TestsRun,
                Failures = parsed.Failures.Count,
                StdOut = execution.StdOut,
                StdErr = execution.StdErr
            });

            // Once any targeted command exits nonzero or yields a failure, this stays false for
            // the rest of the loop and the broader pass is skipped.
            targetedSuccess = targetedSuccess && execution.ExitCode == 0 && parsed.Failures.Count == 0;
        }

        // The broader pass reruns the same projects without a filter and writes broader-NN.trx
        // files, so the targeted TRX files in the shared folder are not overwritten.
        if (_options.RunBroaderTests && targetedSuccess)
        {
            foreach (var spec in BuildBroaderSpecs(targetProjects, runDirectory, snapshot.RootPath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                _logger.LogInformation(
                    "Running broader test verification. project={Project} command={Command}",
                    spec.ProjectPath,
                    $"dotnet {spec.Arguments}");

                var execution = await _commandExecutor.ExecuteAsync(
                    tool: "test",
                    fileName: "dotnet",
                    arguments: spec.Arguments,
                    workingDirectory: spec.WorkingDirectory,
                    timeoutSeconds: _options.CommandTimeoutSeconds,
                    maxOutputChars: _options.MaxOutputChars,
                    cancellationToken: cancellationToken);

                var parsed = ParseDotNetResult(spec, execution, snapshot.RootPath, impact.ImpactedTests);
                testsRun += parsed.TestsRun;
                failures.AddRange(parsed.Failures);
                commandResults.Add(new TestCommandExecution
                {
                    Command = execution.Command,
                    WorkingDirectory = execution.WorkingDirectory,
                    ExitCode = execution.ExitCode,
                    TestsRun = parsed.TestsRun,
                    Failures = parsed.Failures.Count,
                    StdOut = execution.StdOut,
                    StdErr = execution.StdErr
                });
            }
        }

        // Drops failures that have neither a name nor a message, and dedupes case-insensitively on
        // name, normalized file and message. Sorting descending on the bool puts failures related
        // to changed files first, followed by file and then test name. At least one failure is
        // kept even when MaxFailures is 0.
        var selectedFailures = failures
            .Where(failure =>
                !string.IsNullOrWhiteSpace(failure.TestName)
                || !string.IsNullOrWhiteSpace(failure.Message))
            .DistinctBy(failure => $"{failure.TestName}|{NormalizePath(failure.File)}|{failure.Message}", StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(failure => IsRelatedToChangedFiles(failure, normalizedChangedFiles))
            .ThenBy(failure => NormalizePath(failure.File), StringComparer.OrdinalIgnoreCase)
            .ThenBy(failure => failure.TestName, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, _options.MaxFailures))
            .ToArray();

        // Both checks are needed: a command can exit nonzero and still leave no selected failure,
        // for example when its only failure had no name and no message.
        var success = selectedFailures.Length == 0 && commandResults.All(result => result.ExitCode == 0);
        var suggestions = BuildSuggestions(selectedFailures, impact.Reasoning);

        return new TestSummary
        {
            Success = success,
            TestsRun = testsRun,
            Failures = selectedFailures,
            ImpactedTests = impact.ImpactedTests,
            SuggestedFixes = suggestions,
            Commands = commandResults
        };
    }

    /// <summary>
    /// Builds one spec per project in list order; the loop index numbers the result files, so the
    /// first project writes targeted-01.trx.
    /// </summary>
    private IReadOnlyList<TestCommandSpec> BuildTargetedSpecs(
        IReadOnlyList<string> targetProjects,
        IReadOnlySet<string> impactedTests,
        string runDirectory,
        string rootPath)
    {
        var specs = new List<TestCommandSpec>(targetProjects.Count);

        for (var index = 0; index < targetProjects.Count; index++)
        {
            var projectPath = targetProjects[index];
            // For "tests/Foo.Tests/Foo.Tests.csproj" this gives "tests/Foo.Tests". A bare file
            // name gives an empty string, which IsUnderDirectory rejects, so that project gets no
            // filter and runs in full.
            var projectDirectory = Path.GetDirectoryName(projectPath) ?? string.Empty;

            // Impacted test files under the project folder become class names taken from their
            // file stems; "tests/Foo.Tests/BarTests.cs" yields "BarTests". The list is capped at
            // MaxTargetedClassesPerProject, with a minimum of one.
            var classNames = impactedTests
                .Where(test => IsUnderDirectory(test, projectDirectory))
                .Select(test => Path.GetFileNameWithoutExtension(test))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(1, _options.MaxTargetedClassesPerProject))
                .ToArray();

            // Produces filters such as "FullyQualifiedName~BarTests|FullyQualifiedName~BazTests".
            // In dotnet test filter syntax, ~ means "contains" and | means OR, so any class whose
            // full name contains one of the stems is selected.
            var filter = classNames.Length == 0
                ? string.Empty
                : string.Join("|", classNames.Select(name => $"FullyQualifiedName~{EscapeFilterToken(name)}"));

            var resultFileName = $"targeted-{index + 1:00}.trx";
            var resultPath = Path.Combine(runDirectory, resultFileName);
            // LogFileName is relative to --results-directory, so the TRX file lands exactly at
            // resultPath, where ParseTrx later reads it.
            var arguments = $"test {Quote(projectPath)} --nologo --logger {Quote($"trx;LogFileName={resultFileName}")} --results-directory {Quote(runDirectory)}";
            if (!string.IsNullOrWhiteSpace(filter))
            {
                arguments += $" --filter {Quote(filter)}";
            }

            // Commands run from the repository root, which is also the root ParseTrx uses to
            // relativize stack-trace paths.
            specs.Add(new TestCommandSpec(
                ProjectPath: projectPath,
                Arguments: arguments,
                WorkingDirectory: rootPath,
                ResultFilePath: resultPath));
        }

        return specs;
    }

    /// <summary>
    /// Same command shape as the targeted specs but with no filter, and numbered broader-01.trx,
    /// broader-02.trx and so on.
    /// </summary>
    private static IReadOnlyList<TestCommandSpec> BuildBroaderSpecs(
        IReadOnlyList<string> targetProjects,
        string runDirectory,
        string rootPath)
    {
        return targetProjects
            .Select((projectPath, index) =>
            {
                var resultFileName = $"broader-{index + 1:00}.trx";
                return new TestCommandSpec(
                    ProjectPath: projectPath,
                    Arguments: $"test {Quote(projectPath)} --nologo --logger {Quote($"trx;LogFileName={resultFileName}")} --results-directory {Quote(runDirectory)}",
                    WorkingDirectory: rootPath,
                    ResultFilePath: Path.Combine(runDirectory, resultFileName));
            })
            .ToArray();
    }

    /// <summary>
    /// The tests-run count comes from the TRX file when it is above zero, otherwise from the
    /// structured parser's total when above zero, otherwise from regexes on stdout and stderr
    /// combined. For example, with no TRX file and no parser total, output containing "Total tests:
    /// 12" gives 12.
    /// </summary>
    private static ParsedTestCommandResult ParseDotNetResult(
        TestCommandSpec spec,
        ValidationCommandExecution execution,
        string rootPath,
        IReadOnlyList<string> impactedTests)
    {
        var fromTrx = ParseTrx(spec.ResultFilePath, rootPath, impactedTests);
        var structured = new TestResultParser().Parse(execution.StdOut, execution.StdErr);
        var testsRun = fromTrx.TestsRun > 0
            ? fromTrx.TestsRun
            : structured.Total is > 0
                ? structured.Total.Value
                : ParseTestsRunFromOutput(execution.StdOut + Environment.NewLine + execution.StdErr);

        // Console-parsed failures are used only when the TRX file gave none, which avoids listing
        // the same failure twice. Unnamed entries are skipped, and the message falls back from the
        // assertion text to the exception text to "Test failed.".
        var failures = fromTrx.Failures.ToList();
        if (failures.Count == 0)
        {
            foreach (var failure in structured.Failures)
            {
                if (string.IsNullOrWhiteSpace(failure.Name))
                {
                    continue;
                }

                var message = !string.IsNullOrWhiteSpace(failure.AssertionMessage)
                    ? failure.AssertionMessage
                    : !string.IsNullOrWhiteSpace(failure.ExceptionMessage)
                        ? failure.ExceptionMessage
                        : "Test failed.";

                failures.Add(new TestFailure
                {
                    TestName = failure.Name,
                    File = ResolveFailureFile(failure.Name, impactedTests),
                    Message = message
                });
            }
        }

        // A nonzero exit with no parsed failure still has to appear as a failure. One failure is
        // added at project level, named after the project file stem. Its message is the parser's
        // primary failure line, or else the first non-blank line of stderr, then stdout, then a
        // fixed text.
        if (execution.ExitCode != 0 && failures.Count == 0)
        {
            failures.Add(new TestFailure
            {
                TestName = Path.GetFileNameWithoutExtension(spec.ProjectPath),
                File = spec.ProjectPath,
                Message = string.IsNullOrWhiteSpace(structured.PrimaryFailureLine)
                    ? FirstNonEmptyLine(execution.StdErr, execution.StdOut, "Test command failed.")
                    : structured.PrimaryFailureLine!
            });
        }

        return new ParsedTestCommandResult(testsRun, failures);
    }

    /// <summary>
    /// Returns Empty when the file is missing or when loading or reading it throws; this zero count
    /// sends the caller to its console-output fallbacks.
    /// </summary>
    private static ParsedTestCommandResult ParseTrx(string? trxPath, string rootPath, IReadOnlyList<string> impactedTests)
    {
        if (string.IsNullOrWhiteSpace(trxPath) || !File.Exists(trxPath))
        {
            return ParsedTestCommandResult.Empty;
        }

        try
        {
            var document = XDocument.Load(trxPath);
            var root = document.Root;
            if (root is null)
            {
                return ParsedTestCommandResult.Empty;
            }

            // Element names are qualified with the root's own namespace, so the lookups work
            // whether or not the TRX file declares one.
            var ns = root.Name.Namespace;
            var counters = document.Descendants(ns + "Counters").FirstOrDefault();
            // A missing or non-numeric total attribute parses to 0, which triggers the recount
            // further down.
            var total = ParseInt(counters?.Attribute("total")?.Value);

            var failures = new List<TestFailure>();
            // Maps each UnitTest id to its TestMethod className, for use when a result has no
            // testName. Duplicate ids, compared case-insensitively, make ToDictionary throw, and
            // the catch then returns Empty.
            var unitTestNameById = document.Descendants(ns + "UnitTest")
                .Select(unitTest => new
                {
                    Id = unitTest.Attribute("id")?.Value ?? string.Empty,
                    ClassName = unitTest.Descendants(ns + "TestMethod").FirstOrDefault()?.Attribute("className")?.Value ?? string.Empty
                })
                .Where(definition => !string.IsNullOrWhiteSpace(definition.Id))
                .ToDictionary(definition => definition.Id, definition => definition.ClassName, StringComparer.OrdinalIgnoreCase);

            // Only results whose outcome is "Failed", ignoring case, become failures; passed,
            // skipped and other outcomes only count toward the fallback total.
            foreach (var result in document.Descendants(ns + "UnitTestResult"))
            {
                var outcome = result.Attribute("outcome")?.Value ?? string.Empty;
                if (!string.Equals(outcome, "Failed", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var testName = result.Attribute("testName")?.Value ?? string.Empty;
                var testId = result.Attribute("testId")?.Value ?? string.Empty;
                if (string.IsNullOrWhiteSpace(testName) && unitTestNameById.TryGetValue(testId, out var className))
                {
                    testName = className;
                }

                // Takes the first non-blank Message under this result, with "Test failed." as the
                // default.
                var message = result.Descendants(ns + "Message")
                    .Select(node => node.Value?.Trim())
                    .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                    ?? "Test failed.";

                var stackTrace = result.Descendants(ns + "StackTrace")
                    .Select(node => node.Value?.Trim())
                    .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                    ?? string.Empty;

                // A file found in the stack trace takes precedence; otherwise the test name is
                // matched against the impacted test files.
                var file = ExtractFailureFileFromStackTrace(stackTrace, rootPath);
                if (string.IsNullOrWhiteSpace(file))
                {
                    file = ResolveFailureFile(testName, impactedTests);
                }

                failures.Add(new TestFailure
                {
                    TestName = testName,
                    File = file,
                    Message = message
                });
            }

            // Without a positive Counters total, the total becomes the number of UnitTestResult
            // elements of any outcome.
            if (total <= 0)
            {
                total = document.Descendants(ns + "UnitTestResult").Count();
            }

            return new ParsedTestCommandResult(total, failures);
        }
        catch
        {
            return ParsedTestCommandResult.Empty;
        }
    }

    /// <summary>
    /// A failure is related when its normalized file equals a changed path, or when the changed
    /// file's tokenized stem appears in its tokenized name, file and message. For example, changed
    /// "src/Order-Service.cs" gives "orderservice", which is found in "orderservicetestscreate"
    /// from a test named "OrderServiceTests.Create".
    /// </summary>
    private static bool IsRelatedToChangedFiles(TestFailure failure, IReadOnlyList<string> changedFiles)
    {
        var probe = $"{failure.TestName} {failure.File} {failure.Message}";
        return changedFiles.Any(changed =>
        {
            if (string.Equals(NormalizePath(failure.File), NormalizePath(changed), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var changedToken = NormalizeToken(Path.GetFileNameWithoutExtension(changed));
            return !string.IsNullOrWhiteSpace(changedToken)
                && NormalizeToken(probe).Contains(changedToken, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// Impact reasons are grouped by normalized file, and up to two distinct non-blank reasons per
    /// file are joined with " | ". One suggestion is made per failure, in ranked order, up to
    /// MaxSuggestedFixes with a minimum of one. A failure with no file is shown as
    /// "&lt;unknown&gt;".
    /// </summary>
    private string[] BuildSuggestions(IReadOnlyList<TestFailure> failures, IReadOnlyList<TestImpactReason> reasoning)
    {
        if (failures.Count == 0)
        {
            return Array.Empty<string>();
        }

        var reasoningByFile = reasoning
            .GroupBy(reason => NormalizePath(reason.File), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => string.Join(
                    " | ",
                    group
                        .Select(item => item.Reason)
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(2)),
                StringComparer.OrdinalIgnoreCase);

        return failures
            .Take(Math.Max(1, _options.MaxSuggestedFixes))
            .Select(failure =>
            {
                var file = string.IsNullOrWhiteSpace(failure.File) ? "<unknown>" : failure.File;
                reasoningByFile.TryGetValue(NormalizePath(file), out var testReason);
                if (!string.IsNullOrWhiteSpace(testReason))
                {
                    return $"Fix failing test {failure.TestName} in {file}: {failure.Message} (impact: {testReason})";
                }

                return $"Fix failing test {failure.TestName} in {file}: {failure.Message}";
            })
            .ToArray();
    }

    /// <summary>
    /// The "Total tests:" form wins over "Total:" when both appear; output with neither gives 0.
    /// </summary>
    private static int ParseTestsRunFromOutput(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return 0;
        }

        var totalMatch = DotNetTotalTestsRegex.Match(output);
        if (totalMatch.Success)
        {
            return ParseInt(totalMatch.Groups["total"].Value);
        }

        var summaryMatch = DotNetSummaryTotalRegex.Match(output);
        if (summaryMatch.Success)
        {
            return ParseInt(summaryMatch.Groups["total"].Value);
        }

        return 0;
    }

    /// <summary>
    /// The class name is the second-to-last dot segment: "Ns.BarTests.Should_Work" gives
    /// "BarTests". A name with no dot takes the null fallback and uses the whole name. The first
    /// impacted file whose stem equals the class name, or whose tokens contain or are contained by
    /// it, is returned. A token that normalizes to empty is contained in every string, so it
    /// matches the first file.
    /// </summary>
    private static string ResolveFailureFile(string testName, IReadOnlyList<string> impactedTests)
    {
        if (string.IsNullOrWhiteSpace(testName) || impactedTests.Count == 0)
        {
            return string.Empty;
        }

        var className = testName.Split('.', StringSplitOptions.RemoveEmptyEntries).SkipLast(1).LastOrDefault() ?? testName;
        var normalizedClass = NormalizeToken(className);
        var match = impactedTests.FirstOrDefault(file =>
        {
            var name = Path.GetFileNameWithoutExtension(file);
            return string.Equals(name, className, StringComparison.OrdinalIgnoreCase)
                || NormalizeToken(name).Contains(normalizedClass, StringComparison.OrdinalIgnoreCase)
                || normalizedClass.Contains(NormalizeToken(name), StringComparison.OrdinalIgnoreCase);
        });

        return match ?? string.Empty;
    }

    /// <summary>
    /// Uses the first frame with a non-blank path. A rooted path inside rootPath becomes relative.
    /// A path outside the root (one that starts with "..") or one that GetRelativePath cannot
    /// handle is kept as an absolute path, and NormalizePath then strips its leading slash:
    /// "/home/x/A.cs" becomes "home/x/A.cs".
    /// </summary>
    private static string ExtractFailureFileFromStackTrace(string stackTrace, string rootPath)
    {
        if (string.IsNullOrWhiteSpace(stackTrace))
        {
            return string.Empty;
        }

        foreach (Match match in StackTraceFileRegex.Matches(stackTrace))
        {
            var file = match.Groups["file"].Value.Trim();
            if (string.IsNullOrWhiteSpace(file))
            {
                continue;
            }

            if (Path.IsPathRooted(file) && !string.IsNullOrWhiteSpace(rootPath))
            {
                try
                {
                    var relative = Path.GetRelativePath(rootPath, file);
                    if (!relative.StartsWith("..", StringComparison.Ordinal))
                    {
                        return NormalizePath(relative);
                    }
                }
                catch
                {
                    // Keep fallback behavior below.
                }
            }

            return NormalizePath(file);
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the first trimmed non-blank line found across the values in argument order; callers
    /// pass a plain message as the last value so it acts as the default.
    /// </summary>
    private static string FirstNonEmptyLine(params string?[] values)
    {
        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            var line = value
                .Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item));
            if (!string.IsNullOrWhiteSpace(line))
            {
                return line;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Appending "/" before the prefix test stops "tests/Foo" from matching "tests/FooBar/X.cs"; an
    /// exact match of the directory itself also counts.
    /// </summary>
    private static bool IsUnderDirectory(string path, string directory)
    {
        var normalizedFile = NormalizePath(path);
        var normalizedDirectory = NormalizePath(directory);
        if (string.IsNullOrWhiteSpace(normalizedFile) || string.IsNullOrWhiteSpace(normalizedDirectory))
        {
            return false;
        }

        return normalizedFile.StartsWith(normalizedDirectory + "/", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalizedFile, normalizedDirectory, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Double quotes are removed so that a class name cannot end the quoted --filter argument
    /// early.
    /// </summary>
    private static string EscapeFilterToken(string value)
    {
        return (value ?? string.Empty).Replace("\"", string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes any embedded quote with a backslash, so paths
    /// with spaces stay a single argument.
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + (value ?? string.Empty).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Null, non-numeric or out-of-range text gives 0, which callers treat as "no count found".
    /// </summary>
    private static int ParseInt(string? value)
    {
        return int.TryParse(value, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Null or blank paths become empty strings; otherwise "\\src\\A.cs " becomes "src/A.cs". These
    /// forms are used as case-insensitive keys throughout.
    /// </summary>
    private static string NormalizePath(string path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().Replace('\\', '/').TrimStart('/');
    }

    /// <summary>
    /// Keeps only ASCII letters, digits and underscores, then lowercases them:
    /// "Order-Service.Tests" becomes "orderservicetests".
    /// </summary>
    private static string NormalizeToken(string value)
    {
        return Regex.Replace(value ?? string.Empty, "[^A-Za-z0-9_]+", string.Empty).ToLowerInvariant();
    }

    /// <summary>
    /// ResultFilePath is where the TRX logger was told to write, and where ParseDotNetResult looks
    /// for the file after the command finishes.
    /// </summary>
    private sealed record TestCommandSpec(
        string ProjectPath,
        string Arguments,
        string WorkingDirectory,
        string ResultFilePath);

    /// <summary>
    /// Empty is one shared zero-count result with no failures, used for every TRX file that cannot
    /// be read.
    /// </summary>
    private sealed record ParsedTestCommandResult(
        int TestsRun,
        IReadOnlyList<TestFailure> Failures)
    {
        public static ParsedTestCommandResult Empty { get; } = new(0, Array.Empty<TestFailure>());
    }
}
