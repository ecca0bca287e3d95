/*
 * Handles a failed build in three steps that BuildFixOrchestrator runs in order:
 * BuildErrorClassifier reads error codes and error lines from the output, BuildFixService restores
 * dependencies when the classifier finds an unrestored project or missing npm packages, and
 * BuildFixCompletionVerifier turns the classification and the attempt into a status and message.
 * The orchestrator keeps its attempt count and history across calls, so one instance serves one
 * run and the restore happens at most MaxAttempts times in it. BuildFixProposal and
 * BuildFixStatusFormatter carry and phrase the outcome for the user.
 */
using System.Text.RegularExpressions;
using GarneTo.Api.Core.Agent.Build;
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent;

public enum BuildFixCompletionStatus
{
    /// <summary>No automatic fix applies to the errors.</summary>
    NotAttempted,
    /// <summary>
    /// The restore ran at least one command and every command exited with code 0.
    /// </summary>
    Fixed,
    /// <summary>
    /// Nothing in the build units could be restored, or the restore failed while attempts were
    /// still left.
    /// </summary>
    Blocked,
    /// <summary>
    /// A fix applies but the attempts are used up, or the last allowed restore failed.
    /// </summary>
    Exhausted,
}

/// <summary>
/// The error codes a failed build reported, the first as the primary one. Only a build that failed
/// because its dependencies are not restored is fixable without changing code.
/// </summary>
public sealed record BuildErrorClassification(
    string? PrimaryErrorCode,
    IReadOnlyList<string> ErrorCodes,
    string Diagnosis,
    bool IsAutoFixable);

public sealed class BuildErrorClassifier
{
    /// <summary>
    /// Takes the code after "error": "error CS0246" gives CS0246 and "error NETSDK1004" gives
    /// NETSDK1004; it needs 2 to 8 capitals followed by 3 to 5 digits.
    /// </summary>
    private static readonly Regex ErrorCodeRegex = new(@"\berror\s+([A-Z]{2,8}\d{3,5})\b", RegexOptions.Compiled);

    /// <summary>Assets file not found: the project was never restored.</summary>
    private const string UnrestoredProjectCode = "NETSDK1004";

    public BuildErrorClassification Classify(BuildExecutionResult result)
    {
        // Output and Error are searched together, so a code on either stream counts.
        var text = $"{result.ToolExecution.Output}\n{result.ToolExecution.Error}";
        // Codes keep the order they first appear in, so the first one becomes the primary code.
        var codes = ErrorCodeRegex.Matches(text)
            .Select(match => match.Groups[1].Value)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Keeps at most five distinct lines, each either containing " error " or starting with
        // "error".
        var errorLines = text.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Contains(" error ", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("error", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.Ordinal)
            .Take(5)
            .ToArray();
        // For example, "dotnet build" failing with CS0246 gives "`dotnet build` failed with
        // CS0246." followed by the collected error lines on their own lines.
        var diagnosis = codes.Length == 0
            ? $"`{result.Command}` failed."
            : $"`{result.Command}` failed with {string.Join(", ", codes.Take(5))}.";
        if (errorLines.Length > 0)
        {
            diagnosis += Environment.NewLine + string.Join(Environment.NewLine, errorLines);
        }

        // NETSDK1004 makes the build fixable even when other codes appear with it; the npm check
        // is only made when the result knows its workspace root.
        var unrestored = codes.Contains(UnrestoredProjectCode)
            || (result.WorkspaceRoot is { } root && BuildUnitDiscovery.NpmDependenciesMissing(root, result.BuildUnits));
        return new BuildErrorClassification(codes.FirstOrDefault(), codes, diagnosis, unrestored);
    }
}

public sealed record BuildFixAttempt(IReadOnlyList<string> Commands, bool Succeeded);

/// <summary>Restores the built units' dependencies: dotnet restore, npm install.</summary>
public sealed class BuildFixService
{
    private readonly IBuildCommandRunner _runner;

    public BuildFixService(IBuildCommandRunner runner)
    {
        _runner = runner;
    }

    public async Task<BuildFixAttempt> ApplyAsync(BuildExecutionResult result, CancellationToken cancellationToken)
    {
        var commands = new List<string>();
        var succeeded = true;
        // Units that are neither a solution, a project nor a package.json give null and are
        // dropped.
        foreach (var check in result.BuildUnits.Select(RestoreCheck).OfType<BuildCheck>())
        {
            // The command is recorded before it runs, so the attempt lists what was tried even
            // when it fails.
            commands.Add($"{check.FileName} {check.Arguments}");
            var outcome = await _runner.RunAsync(check, result.WorkspaceRoot!, cancellationToken).ConfigureAwait(false);
            // A failure does not stop the loop: every unit is still restored, and any single
            // failure makes the whole attempt fail.
            succeeded &= outcome.Executed && outcome.ExitCode == 0;
        }

        // An attempt with no commands counts as failed, which the verifier reports as Blocked.
        return new BuildFixAttempt(commands, succeeded && commands.Count > 0);
    }

    private static BuildCheck? RestoreCheck(string unit)
    {
        if (unit.EndsWith(".sln", StringComparison.OrdinalIgnoreCase) || unit.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
        {
            // For example, App.sln gives the label "dotnet restore (App.sln)" and the arguments
            // restore "App.sln".
            return new BuildCheck($"dotnet restore ({unit})", "dotnet", $"restore \"{unit}\"", string.Empty, true, true, ScaffoldCheckComponent.Backend);
        }

        // For example, web/package.json gives the label "npm install (web/package.json)" and "web"
        // as the fourth argument; a package.json at the root gives an empty string there.
        return Path.GetFileName(unit).Equals("package.json", StringComparison.OrdinalIgnoreCase)
            ? new BuildCheck($"npm install ({unit})", "npm", "install", Path.GetDirectoryName(unit)?.Replace('\\', '/') ?? string.Empty, true, true, ScaffoldCheckComponent.Frontend)
            : null;
    }
}

public sealed class BuildFixCompletionVerifier
{
    public (BuildFixCompletionStatus Status, string Message) Verify(
        BuildErrorClassification classification,
        BuildFixAttempt? attempt,
        int attemptCount,
        int maxAttempts)
    {
        // No attempt means the orchestrator did not run one: either nothing applies, or the fix
        // applies but its attempts were already used.
        if (attempt is null)
        {
            return classification.IsAutoFixable
                ? (BuildFixCompletionStatus.Exhausted, $"The automatic fix was already tried {attemptCount} of {maxAttempts} time(s).")
                : (BuildFixCompletionStatus.NotAttempted, "These errors need a change to the code; no automatic fix applies.");
        }

        if (attempt.Succeeded)
        {
            return (BuildFixCompletionStatus.Fixed, $"Restored the dependencies: {string.Join("; ", attempt.Commands)}.");
        }

        // A failed restore is not retried: with one attempt allowed, it has used up the budget.
        return attempt.Commands.Count == 0
            ? (BuildFixCompletionStatus.Blocked, "No project or package manifest could be restored.")
            : (attemptCount >= maxAttempts ? BuildFixCompletionStatus.Exhausted : BuildFixCompletionStatus.Blocked,
                $"Restoring the dependencies failed: {string.Join("; ", attempt.Commands)}.");
    }
}

public sealed record BuildFixDecision(
    BuildErrorClassification Classification,
    BuildFixCompletionStatus CompletionStatus,
    string CompletionMessage,
    IReadOnlyList<string> ProposedChanges,
    int AttemptCount,
    int MaxAttempts,
    IReadOnlyList<string> History);

/// <summary>
/// Classifies a failed build, applies the automatic fix once when one applies, and says how the
/// fix ended. Attempts count across the builds of one run.
/// </summary>
public sealed class BuildFixOrchestrator
{
    /// <summary>
    /// One restore per orchestrator instance; a second failing build in the same run is never
    /// restored again.
    /// </summary>
    public const int MaxAttempts = 1;
    private readonly BuildErrorClassifier _classifier;
    private readonly BuildFixService _fixService;
    private readonly BuildFixCompletionVerifier _completionVerifier;
    /// <summary>
    /// Both fields belong to the instance, which is why attempts add up across the builds of one
    /// run.
    /// </summary>
    private readonly List<string> _history = [];
    private int _attempts;

    public BuildFixOrchestrator(BuildErrorClassifier classifier, BuildFixService fixService, BuildFixCompletionVerifier completionVerifier)
    {
        _classifier = classifier;
        _fixService = fixService;
        _completionVerifier = completionVerifier;
    }

    public async Task<BuildFixDecision> DecideAsync(BuildExecutionResult result, CancellationToken cancellationToken)
    {
        var classification = _classifier.Classify(result);
        BuildFixAttempt? attempt = null;
        if (classification.IsAutoFixable && _attempts < MaxAttempts)
        {
            // Counted before the restore runs, so a restore that fails still uses up the attempt.
            _attempts++;
            attempt = await _fixService.ApplyAsync(result, cancellationToken).ConfigureAwait(false);
            _history.Add($"Attempt {_attempts}: {string.Join("; ", attempt.Commands)} - {(attempt.Succeeded ? "succeeded" : "failed")}");
        }

        // With MaxAttempts 1 the count is already 1 here, so a failed restore reports Exhausted; a
        // later fixable failure gets a null attempt and also Exhausted.
        var (status, message) = _completionVerifier.Verify(classification, attempt, _attempts, MaxAttempts);
        // The history is copied, so attempts made later do not change a decision already returned.
        return new BuildFixDecision(classification, status, message, attempt?.Commands ?? [], _attempts, MaxAttempts, _history.ToArray());
    }
}

/// <summary>
/// The outcome of the build fix as shown to the user: the diagnosis, the status and message from
/// the verifier, and whether the build should run again.
/// </summary>
public sealed class BuildFixProposal
{
    public string Diagnosis { get; init; } = string.Empty;
    public BuildErrorClassification? Classification { get; init; }
    public BuildFixCompletionStatus CompletionStatus { get; init; }
    public string? CompletionMessage { get; init; }
    public IReadOnlyList<string> ProposedChanges { get; init; } = [];
    public bool ShouldRetryBuild { get; init; }
    public int AttemptCount { get; init; }
    public int MaxAttempts { get; init; }
    public string? FailureStage { get; init; }
}

public static class BuildFixStatusFormatter
{
    /// <summary>
    /// Gives for example "Automatic fix fixed after 1 of 1 attempt(s): Restored the dependencies:
    /// dotnet restore "App.sln"."; NotAttempted appears as "notattempted".
    /// </summary>
    public static string FormatMessage(BuildFixProposal proposal)
        => $"Automatic fix {proposal.CompletionStatus.ToString().ToLowerInvariant()} after {proposal.AttemptCount} of {proposal.MaxAttempts} attempt(s): {proposal.CompletionMessage}";
}
