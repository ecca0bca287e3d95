/*
 * Chooses build, lint and compile commands for the indexed repository from the project files it
 * contains and the files that changed. It then runs them one after another and turns their output
 * into a validation summary. RunAsync takes the snapshot from the index service and normalizes the
 * changed paths. BuildCommandSpecs merges the .NET, JavaScript and Python builders. Each spec goes
 * to the command executor, and all results go to the diagnostic parser. Path matching works on
 * root-relative, forward-slash, case-insensitive strings from NormalizePath.
 * FindNearestByDirectory maps a changed file to the deepest candidate file whose directory
 * contains it.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Core.Agent;

public sealed class ValidationRunner : IValidationRunner
{
    private readonly IRepositoryIndexService _repositoryIndexService;
    private readonly IValidationCommandExecutor _commandExecutor;
    private readonly IValidationDiagnosticParser _diagnosticParser;
    /// <summary>
    /// Read once in the constructor, so every run uses the same timeout, output cap, diagnostic cap
    /// and repair pass limit.
    /// </summary>
    private readonly ValidationLoopOptions _options;
    private readonly ILogger<ValidationRunner> _logger;

    public ValidationRunner(
        IRepositoryIndexService repositoryIndexService,
        IValidationCommandExecutor commandExecutor,
        IValidationDiagnosticParser diagnosticParser,
        IOptions<ValidationLoopOptions> options,
        ILogger<ValidationRunner> logger)
    {
        _repositoryIndexService = repositoryIndexService;
        _commandExecutor = commandExecutor;
        _diagnosticParser = diagnosticParser;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Returns a passing summary with no commands when there is no usable root or no command
    /// applies. Otherwise it runs every spec in order, and success depends on both exit codes and
    /// parsed diagnostics.
    /// </summary>
    public async Task<ValidationSummary> RunAsync(
        IReadOnlyList<string> changedFiles,
        CancellationToken cancellationToken = default)
    {
        var snapshot = _repositoryIndexService.GetSnapshot();
        // A blank or nonexistent root counts as a pass with nothing run, rather than as an error.
        if (string.IsNullOrWhiteSpace(snapshot.RootPath) || !Directory.Exists(snapshot.RootPath))
        {
            return new ValidationSummary
            {
                Success = true,
                Errors = [],
                Commands = []
            };
        }

        // Paths are cleaned, blanks dropped and duplicates removed ignoring case. For example,
        // "\src\A.cs" becomes "src/A.cs" and then merges with "src/a.cs".
        var normalizedChangedFiles = changedFiles
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var commandSpecs = BuildCommandSpecs(snapshot, normalizedChangedFiles);
        if (commandSpecs.Count == 0)
        {
            _logger.LogInformation(
                "Validation runner skipped. No configured build/lint/compile commands were discovered.");
            return new ValidationSummary
            {
                Success = true,
                Errors = [],
                Commands = []
            };
        }

        var commandResults = new List<ValidationCommandExecution>(commandSpecs.Count);
        foreach (var spec in commandSpecs)
        {
            // Checked before each command, so a cancel between commands stops the loop by
            // throwing, and the results gathered so far are not returned.
            cancellationToken.ThrowIfCancellationRequested();
            _logger.LogInformation(
                "Validation running command. tool={Tool} command={Command} workingDirectory={WorkingDirectory}",
                spec.Tool,
                $"{spec.FileName} {spec.Arguments}".Trim(),
                spec.WorkingDirectory);

            var execution = await _commandExecutor.ExecuteAsync(
                spec.Tool,
                spec.FileName,
                spec.Arguments,
                spec.WorkingDirectory,
                _options.CommandTimeoutSeconds,
                _options.MaxOutputChars,
                cancellationToken);
            commandResults.Add(execution);
        }

        var diagnostics = _diagnosticParser.Parse(commandResults, _options.MaxDiagnostics);
        // A command that exits 0 but prints output the parser turns into diagnostics still makes
        // the run fail.
        var success = commandResults.All(result => result.ExitCode == 0) && diagnostics.Count == 0;

        return new ValidationSummary
        {
            Success = success,
            Errors = diagnostics,
            Commands = commandResults,
            RecommendedFiles = [],
            SuggestedFixes = [],
            RepairPasses = 0,
            MaxRepairPasses = Math.Clamp(_options.MaxRepairPasses, 1, 2)
        };
    }

    /// <summary>
    /// Builds the normalized file set once and shares it with all three language builders. The
    /// .NET, JavaScript, Python order is kept. Duplicates, keyed by tool, executable, arguments and
    /// normalized working directory ignoring case, keep their first occurrence.
    /// </summary>
    private IReadOnlyList<ValidationCommandSpec> BuildCommandSpecs(
        RepositoryIndexSnapshot snapshot,
        IReadOnlyList<string> changedFiles)
    {
        var fileSet = snapshot.Files
            .Select(file => NormalizePath(file.Path))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var specs = new List<ValidationCommandSpec>();
        specs.AddRange(BuildDotNetSpecs(snapshot.RootPath, fileSet, changedFiles));
        specs.AddRange(BuildJavaScriptSpecs(snapshot.RootPath, fileSet, changedFiles));
        specs.AddRange(BuildPythonSpecs(snapshot.RootPath, fileSet, changedFiles));

        return specs
            .DistinctBy(spec =>
                $"{spec.Tool}|{spec.FileName}|{spec.Arguments}|{NormalizePath(spec.WorkingDirectory)}",
                StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static IReadOnlyList<ValidationCommandSpec> BuildDotNetSpecs(
        string rootPath,
        IReadOnlySet<string> fileSet,
        IReadOnlyList<string> changedFiles)
    {
        var project = fileSet.Where(file => file.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)).ToArray();
        var solution = fileSet.Where(file => file.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (project.Length == 0 && solution.Length == 0)
        {
            return [];
        }

        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (changedFiles.Count > 0)
        {
            foreach (var changedFile in changedFiles)
            {
                // A changed file goes to its nearest project first and falls back to the nearest
                // solution only when no project directory contains it.
                var matchingProject = FindNearestByDirectory(changedFile, project);
                if (!string.IsNullOrWhiteSpace(matchingProject))
                {
                    targets.Add(matchingProject);
                    continue;
                }

                var matchingSolution = FindNearestByDirectory(changedFile, solution);
                if (!string.IsNullOrWhiteSpace(matchingSolution))
                {
                    targets.Add(matchingSolution);
                }
            }
        }

        // If no changed file matched, this builds the shortest-path solution, usually the one
        // nearest the root. Without a solution it takes the first three projects in the set's
        // enumeration order.
        if (targets.Count == 0)
        {
            if (solution.Length > 0)
            {
                targets.Add(solution.OrderBy(file => file.Length).First());
            }
            else
            {
                foreach (var file in project.Take(3))
                {
                    targets.Add(file);
                }
            }
        }

        // Each target becomes one quoted "dotnet build" call on its relative path, run from the
        // repository root.
        return targets
            .Select(target => new ValidationCommandSpec(
                ".net",
                "dotnet",
                $"build {Quote(target)} --nologo",
                rootPath))
            .ToArray();
    }

    private static IReadOnlyList<ValidationCommandSpec> BuildJavaScriptSpecs(
        string rootPath,
        IReadOnlySet<string> fileSet,
        IReadOnlyList<string> changedFiles)
    {
        var packageCandidates = fileSet
            .Where(file => string.Equals(Path.GetFileName(file), "package.json", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (packageCandidates.Length == 0)
        {
            return [];
        }

        var targetPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (changedFiles.Count > 0)
        {
            foreach (var changedFile in changedFiles)
            {
                var package = FindNearestByDirectory(changedFile, packageCandidates);
                if (!string.IsNullOrWhiteSpace(package))
                {
                    targetPackages.Add(package);
                }
            }
        }

        if (targetPackages.Count == 0)
        {
            // The root package is the one whose normalized path is exactly "package.json". Failing
            // that, the shortest path is taken.
            var rootPackage = packageCandidates.FirstOrDefault(path =>
                string.Equals(NormalizePath(path), "package.json", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(rootPackage))
            {
                targetPackages.Add(rootPackage);
            }
            else
            {
                targetPackages.Add(packageCandidates.OrderBy(path => path.Length).First());
            }
        }

        var specs = new List<ValidationCommandSpec>();
        foreach (var package in targetPackages)
        {
            // directory stays relative for lockfile lookup, while normalizedDirectory is the
            // absolute working directory for the commands.
            var directory = Path.GetDirectoryName(package.Replace('/', Path.DirectorySeparatorChar)) ?? string.Empty;
            var normalizedDirectory = Path.GetFullPath(Path.Combine(rootPath, directory));
            var packageJsonPath = Path.Combine(rootPath, package.Replace('/', Path.DirectorySeparatorChar));
            var scripts = ReadPackageScripts(packageJsonPath);
            var hasLint = scripts.Contains("lint");
            var hasBuild = scripts.Contains("build");

            // A package with neither a lint nor a build script adds no commands, which also covers
            // unreadable package.json files.
            if (!hasLint && !hasBuild)
            {
                continue;
            }

            var manager = DetectPackageManager(directory, fileSet);
            if (hasLint)
            {
                specs.Add(CreatePackageCommand(manager, "lint", normalizedDirectory));
            }

            if (hasBuild)
            {
                specs.Add(CreatePackageCommand(manager, "build", normalizedDirectory));
            }
        }

        return specs;
    }

    private static IReadOnlyList<ValidationCommandSpec> BuildPythonSpecs(
        string rootPath,
        IReadOnlySet<string> fileSet,
        IReadOnlyList<string> changedFiles)
    {
        // requirements.txt is a candidate only so that changed files can be scoped to it; it never
        // enables a linter itself.
        var configCandidates = fileSet
            .Where(path =>
                path.EndsWith("pyproject.toml", StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith("setup.cfg", StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith("requirements.txt", StringComparison.OrdinalIgnoreCase))
            // Stable ordering keeps pyproject.toml, then setup.cfg, ahead of requirements.txt in the same directory.
            .OrderBy(path => path.EndsWith("pyproject.toml", StringComparison.OrdinalIgnoreCase) ? 0
                : path.EndsWith("setup.cfg", StringComparison.OrdinalIgnoreCase) ? 1 : 2)
            .ToArray();

        // The builder exits early only when there is no Python config and no changed .py file.
        // Changed .py files without any config still reach the loop, but produce nothing because
        // configDirectories stays empty.
        if (configCandidates.Length == 0 && !changedFiles.Any(file => file.EndsWith(".py", StringComparison.OrdinalIgnoreCase)))
        {
            return [];
        }

        var changedPythonFiles = changedFiles
            .Where(file => file.EndsWith(".py", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // Holds the chosen config file paths; each one's directory is derived inside the loop
        // below.
        var configDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var changedFile in changedPythonFiles)
        {
            // The descending sort by directory length is stable, so within one directory the
            // earlier sort makes pyproject.toml beat setup.cfg, and setup.cfg beat
            // requirements.txt.
            var config = FindNearestByDirectory(changedFile, configCandidates);
            if (!string.IsNullOrWhiteSpace(config))
            {
                configDirectories.Add(config);
            }
        }

        // With no match from changed files, the shortest config path is used, giving lint commands
        // without a py_compile step.
        if (configDirectories.Count == 0 && configCandidates.Length > 0)
        {
            configDirectories.Add(configCandidates.OrderBy(path => path.Length).First());
        }

        var specs = new List<ValidationCommandSpec>();
        foreach (var configPath in configDirectories)
        {
            var configDirectory = Path.GetDirectoryName(configPath.Replace('/', Path.DirectorySeparatorChar)) ?? string.Empty;
            var workingDirectory = Path.GetFullPath(Path.Combine(rootPath, configDirectory));
            var pyprojectPath = Path.Combine(rootPath, configPath.Replace('/', Path.DirectorySeparatorChar));
            // Read for whichever config type was chosen, despite the variable name; a missing file
            // yields empty content and so no linter commands.
            var content = File.Exists(pyprojectPath)
                ? File.ReadAllText(pyprojectPath)
                : string.Empty;

            // Each tool is enabled by its section header text, for example "[tool.ruff]" adds
            // "python -m ruff check .".
            if (configPath.EndsWith("pyproject.toml", StringComparison.OrdinalIgnoreCase))
            {
                if (ContainsTomlSection(content, "tool.ruff"))
                {
                    specs.Add(new ValidationCommandSpec("python", "python", "-m ruff check .", workingDirectory));
                }

                if (ContainsTomlSection(content, "tool.flake8"))
                {
                    specs.Add(new ValidationCommandSpec("python", "python", "-m flake8 .", workingDirectory));
                }

                if (ContainsTomlSection(content, "tool.mypy"))
                {
                    specs.Add(new ValidationCommandSpec("python", "python", "-m mypy .", workingDirectory));
                }
            }
            else if (configPath.EndsWith("setup.cfg", StringComparison.OrdinalIgnoreCase))
            {
                if (content.Contains("[flake8]", StringComparison.OrdinalIgnoreCase))
                {
                    specs.Add(new ValidationCommandSpec("python", "python", "-m flake8 .", workingDirectory));
                }
            }

            // This keeps up to 24 changed .py files inside the config's directory, as quoted
            // absolute paths. For example, with config "svc/pyproject.toml", "svc/app/main.py" is
            // kept and "web/x.py" is dropped.
            var pythonFilesInScope = changedPythonFiles
                .Where(file => IsUnderDirectory(file, NormalizePath(configDirectory)))
                .Take(24)
                .Select(file => Quote(Path.GetFullPath(Path.Combine(rootPath, file.Replace('/', Path.DirectorySeparatorChar)))))
                .ToArray();

            // py_compile runs only when some changed file is in scope, so a config chosen by
            // fallback gets only its linter commands.
            if (pythonFilesInScope.Length > 0)
            {
                specs.Add(new ValidationCommandSpec(
                    "python",
                    "python",
                    $"-m py_compile {string.Join(" ", pythonFilesInScope)}",
                    workingDirectory));
            }
        }

        return specs;
    }

    /// <summary>
    /// Returns the script names from the "scripts" object. The set is empty when the file is
    /// missing, the JSON is not an object, "scripts" is absent or not an object, or parsing fails.
    /// </summary>
    private static HashSet<string> ReadPackageScripts(string packageJsonPath)
    {
        var scripts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(packageJsonPath))
        {
            return scripts;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(packageJsonPath));
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("scripts", out var scriptsElement) ||
                scriptsElement.ValueKind != JsonValueKind.Object)
            {
                return scripts;
            }

            foreach (var prop in scriptsElement.EnumerateObject())
            {
                scripts.Add(prop.Name);
            }
        }
        catch
        {
            // Ignore malformed package.json and continue with no script commands.
        }

        return scripts;
    }

    /// <summary>
    /// Looks only at lockfiles in the package's own directory, using an empty prefix for the root.
    /// pnpm wins over yarn when both exist, and npm is the default.
    /// </summary>
    private static string DetectPackageManager(string packageDirectory, IReadOnlySet<string> fileSet)
    {
        var normalized = NormalizePath(packageDirectory);
        var prefix = string.IsNullOrWhiteSpace(normalized) ? string.Empty : $"{normalized}/";
        if (fileSet.Contains(prefix + "pnpm-lock.yaml"))
        {
            return "pnpm";
        }

        if (fileSet.Contains(prefix + "yarn.lock"))
        {
            return "yarn";
        }

        return "npm";
    }

    /// <summary>
    /// pnpm and yarn get the script name as their argument. npm needs "run", and "--if-present"
    /// lets it pass when the script is absent.
    /// </summary>
    private static ValidationCommandSpec CreatePackageCommand(string manager, string scriptName, string workingDirectory)
    {
        return manager.ToLowerInvariant() switch
        {
            "pnpm" => new ValidationCommandSpec("node", "pnpm", scriptName, workingDirectory),
            "yarn" => new ValidationCommandSpec("node", "yarn", scriptName, workingDirectory),
            _ => new ValidationCommandSpec("node", "npm", $"run {scriptName} --if-present", workingDirectory)
        };
    }

    /// <summary>
    /// Plain substring test, so the bracketed header counts wherever its text appears in the
    /// content.
    /// </summary>
    private static bool ContainsTomlSection(string content, string section)
        => content.Contains($"[{section}]", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An empty directory stands for the root and contains every path. Otherwise the match must end
    /// at a segment boundary, so "src" contains "src/a.py" but not "srcx/a.py".
    /// </summary>
    private static bool IsUnderDirectory(string path, string directory)
    {
        var normalizedPath = NormalizePath(path);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return true;
        }

        return normalizedPath.StartsWith($"{directory}/", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalizedPath, directory, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the candidate in the deepest directory that contains the file, or null if none does.
    /// For "web/app/x.ts" with "package.json" (directory "") and "web/package.json" (directory
    /// "web"), it picks "web/package.json". Ties keep candidate order.
    /// </summary>
    private static string? FindNearestByDirectory(string filePath, IReadOnlyList<string> candidates)
    {
        var normalizedPath = NormalizePath(filePath);
        if (string.IsNullOrWhiteSpace(normalizedPath) || candidates.Count == 0)
        {
            return null;
        }

        return candidates
            .Select(candidate => new
            {
                Candidate = candidate,
                Directory = NormalizePath(Path.GetDirectoryName(candidate.Replace('/', Path.DirectorySeparatorChar)))
            })
            .Where(item => IsUnderDirectory(normalizedPath, item.Directory))
            .OrderByDescending(item => item.Directory.Length)
            .Select(item => item.Candidate)
            .FirstOrDefault();
    }

    /// <summary>
    /// Null or whitespace becomes empty. Otherwise the path is trimmed, backslashes become slashes
    /// and leading slashes are removed; ".." and repeated slashes are left as they are.
    /// </summary>
    private static string NormalizePath(string? path)
        => string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Wraps the value in double quotes and escapes inner quotes with a backslash; null becomes an
    /// empty quoted string.
    /// </summary>
    private static string Quote(string value)
        => $"\"{(value ?? string.Empty).Replace("\"", "\\\"", StringComparison.Ordinal)}\"";

    /// <summary>
    /// Tool is the label used in logs and passed to the executor; FileName and Arguments form the
    /// command line run in WorkingDirectory.
    /// </summary>
    private sealed record ValidationCommandSpec(
        string Tool,
        string FileName,
        string Arguments,
        string WorkingDirectory);
}
