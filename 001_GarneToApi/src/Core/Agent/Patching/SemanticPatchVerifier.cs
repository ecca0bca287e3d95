/*
 * Verifies a patch by passing the objective, before and after content, and changed and approved
 * file lists to a NoOpPatchDetector, together with required tokens picked from the objective and
 * target path. The detector's result is returned unchanged, null or failure details alike.
 */
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Patching;

public sealed class SemanticPatchVerifier
{
    private readonly NoOpPatchDetector _detector;

    /// <summary>
    /// With no detector injected, a new default NoOpPatchDetector is used.
    /// </summary>
    public SemanticPatchVerifier(NoOpPatchDetector? detector = null)
    {
        _detector = detector ?? new NoOpPatchDetector();
    }

    public AgentFailureDetails? Verify(
        string? objective,
        string? targetPath,
        string? beforeContent,
        string? afterContent,
        IReadOnlyList<string?>? changedFiles,
        IReadOnlyList<string?>? approvedFiles)
    {
        var requiredTokens = ResolveRequiredTokens(objective, targetPath);
        return _detector.Detect(objective, beforeContent, afterContent, changedFiles, approvedFiles, requiredTokens);
    }

    /// <summary>
    /// Tokens are required only when the lowercased objective contains "logging" and the lowercased
    /// path contains "databaseseeder.cs". For example, "Add Logging" with "Data/DatabaseSeeder.cs"
    /// yields LoggingTokens, and any other pair yields an empty list.
    /// </summary>
    private static IReadOnlyList<string> ResolveRequiredTokens(string? objective, string? targetPath)
    {
        var normalizedObjective = (objective ?? string.Empty).ToLowerInvariant();
        var normalizedTarget = (targetPath ?? string.Empty).ToLowerInvariant();
        if (normalizedObjective.Contains("logging", StringComparison.Ordinal) &&
            normalizedTarget.Contains("databaseseeder.cs", StringComparison.Ordinal))
        {
            return LoggingTokens;
        }

        return Array.Empty<string>();
    }

    private static readonly string[] LoggingTokens =
    [
        "Console.WriteLine",
        "ILogger",
        "LogInformation",
        "Debug.WriteLine",
        "Trace.WriteLine"
    ];
}
