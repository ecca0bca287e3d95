/*
 * Decides whether code changes need build validation, runs it through the injected runner, and
 * condenses a failing result into a summary for a repair step. ValidateAsync normalizes and
 * dedupes the changed paths and keeps those with build-relevant extensions. It returns null when
 * the loop is disabled or no path is left. On failure, errors in changed files are ordered first
 * and capped. These ordered errors then yield up to 40 recommended files and one fix hint per
 * file. The repair-pass limit combines loop options with safety options when those are enabled.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class ValidationLoopService : IValidationLoopService
{
    private readonly IValidationRunner _validationRunner;
    private readonly ValidationLoopOptions _options;
    private readonly AgentSafetyOptions _safetyOptions;
    private readonly ILogger<ValidationLoopService> _logger;

    public ValidationLoopService(
        IValidationRunner validationRunner,
        IOptions<ValidationLoopOptions> options,
        ILogger<ValidationLoopService> logger,
        IOptions<AgentSafetyOptions>? safetyOptions = null)
    {
        _validationRunner = validationRunner;
        _options = options.Value;
        // Safety options are optional; without them a default-constructed instance is used.
        _safetyOptions = safetyOptions?.Value ?? new AgentSafetyOptions();
        _logger = logger;
    }

    public async Task<ValidationSummary?> ValidateAsync(
        IReadOnlyList<string> changedFiles,
        CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled)
        {
            return null;
        }

        // Normalizing before Distinct makes "\src\A.cs" and "src/a.cs" one entry.
        var normalizedChangedFiles = changedFiles
            .Select(NormalizePath)
            .Where(file => !string.IsNullOrWhiteSpace(file))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (normalizedChangedFiles.Length == 0)
        {
            return null;
        }

        var validationCandidateFiles = normalizedChangedFiles
            .Where(ShouldRunBuildValidationForFile)
            .ToArray();
        if (validationCandidateFiles.Length == 0)
        {
            _logger.LogInformation(
                "Skipping build validation because changed files are documentation-only or non-build-impacting. changedFiles={ChangedFiles}",
                (object)normalizedChangedFiles);
            return null;
        }

        // The configured value is clamped to 1..2, and the safety cap, floored at 1, applies only
        // when safety is enabled; for example, configured 5 with safety 0 gives min(2, 1) = 1.
        var configuredMaxRepairPasses = Math.Clamp(_options.MaxRepairPasses, 1, 2);
        var maxRepairPasses = _safetyOptions.Enabled
            ? Math.Min(configuredMaxRepairPasses, Math.Max(1, _safetyOptions.MaxRepairPasses))
            : configuredMaxRepairPasses;
        // Only the filtered candidate files are passed to the runner, not every changed file.
        var validation = await _validationRunner.RunAsync(validationCandidateFiles, cancellationToken);
        if (validation.Success)
        {
            return new ValidationSummary
            {
                Success = true,
                Errors = validation.Errors,
                Commands = validation.Commands,
                RecommendedFiles = validationCandidateFiles,
                SuggestedFixes = Array.Empty<string>(),
                RepairPasses = 0,
                MaxRepairPasses = maxRepairPasses
            };
        }

        // Paths here are normalized like the error paths in PrioritizeErrors, so leading slashes
        // kept by the parser do not prevent a match.
        var changedFileSet = validationCandidateFiles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var prioritizedErrors = PrioritizeErrors(validation.Errors, changedFileSet);
        // Follows the prioritized order, so changed files lead; the empty paths of fallback
        // diagnostics are dropped.
        var recommendedFiles = prioritizedErrors
            .Select((ValidationDiagnosticError error) => NormalizePath(error.File))
            .Where(file => !string.IsNullOrWhiteSpace(file))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(40)
            .ToArray();
        var suggestedFixes = BuildSuggestedFixes(prioritizedErrors);
        // At most one pass is reported even when two are allowed, and zero when there is no file
        // to point at, as with fallback-only errors.
        var repairPasses = recommendedFiles.Length > 0 && suggestedFixes.Length > 0
            ? Math.Min(maxRepairPasses, 1)
            : 0;

        _logger.LogWarning(
            "Validation failed after code changes. changedFiles={ChangedFiles} errors={ErrorCount} recommendedFiles={RecommendedFiles} repairPasses={RepairPasses}/{MaxRepairPasses}",
            validationCandidateFiles,
            prioritizedErrors.Length,
            recommendedFiles,
            repairPasses,
            maxRepairPasses);

        return new ValidationSummary
        {
            Success = false,
            Commands = validation.Commands,
            Errors = prioritizedErrors,
            RecommendedFiles = recommendedFiles,
            SuggestedFixes = suggestedFixes,
            RepairPasses = repairPasses,
            MaxRepairPasses = maxRepairPasses
        };
    }

    /// <summary>
    /// Descending on the boolean puts errors in changed files first, then sorts by path, line and
    /// column, keeping 120.
    /// </summary>
    private static ValidationDiagnosticError[] PrioritizeErrors(
        IReadOnlyList<ValidationDiagnosticError> errors,
        IReadOnlySet<string> changedFiles)
    {
        if (errors.Count == 0)
        {
            return Array.Empty<ValidationDiagnosticError>();
        }

        return errors
            .OrderByDescending(error => changedFiles.Contains(NormalizePath(error.File)))
            .ThenBy(error => NormalizePath(error.File), StringComparer.OrdinalIgnoreCase)
            .ThenBy(error => error.Line)
            .ThenBy(error => error.Column)
            .Take(120)
            .ToArray();
    }

    /// <summary>
    /// Uses only the first 20 prioritized errors and emits one hint per normalized file, built from
    /// that file's first error; a line of 0 is shown as 1.
    /// </summary>
    private static string[] BuildSuggestedFixes(IReadOnlyList<ValidationDiagnosticError> errors)
    {
        if (errors.Count == 0)
        {
            return Array.Empty<string>();
        }

        return errors
            .Take(20)
            .GroupBy(error => NormalizePath(error.File), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var first = group.First();
                var code = string.IsNullOrWhiteSpace(first.Code) ? "UNKNOWN" : first.Code;
                var file = string.IsNullOrWhiteSpace(first.File) ? "<unknown>" : first.File;
                return $"Fix {code} in {file} around line {Math.Max(1, first.Line)}: {first.Message}";
            })
            .ToArray();
    }

    private static string NormalizePath(string path)
    {
        // Unlike the parser's version, this also strips leading slashes, so "/src/A.cs" compares
        // equal to "src/A.cs".
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().Replace('\\', '/').TrimStart('/');
    }

    private static bool ShouldRunBuildValidationForFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // A path without an extension gives an empty string and matches none of the listed
        // extensions, so it is excluded.
        var extension = Path.GetExtension(path);
        return extension.Equals(".cs", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".csproj", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".sln", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".props", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".targets", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".config", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".json", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".xml", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".yml", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".yaml", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".razor", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".cshtml", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".js", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jsx", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".ts", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".tsx", StringComparison.OrdinalIgnoreCase);
    }
}
