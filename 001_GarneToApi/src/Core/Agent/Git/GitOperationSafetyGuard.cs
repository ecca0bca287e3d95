namespace GarneTo.Api.Core.Agent.Git;

/// <summary>
/// A single planned step that the safety guard removed, with the reason
/// shown to the user in the operation report.
/// </summary>
public sealed record GitStrippedCommand
{
    public GitPlannedCommand Command { get; init; } = new();
    public string Reason { get; init; } = string.Empty;
}

public sealed record GitSafetyReview
{
    public IReadOnlyList<GitPlannedCommand> AllowedCommands { get; init; } = Array.Empty<GitPlannedCommand>();
    public IReadOnlyList<GitStrippedCommand> Stripped { get; init; } = Array.Empty<GitStrippedCommand>();

    public bool StrippedAnything => Stripped.Count > 0;
}

/// <summary>
/// Deterministic last line of defence before Git execution: unauthorized
/// destructive commands are not included, and the planner must not silently
/// generate dangerous repository operations.
/// A plan freshly produced from a known-risky phrasing step — or emitted
/// raw by a model — can never reach the executor by accident.
/// </summary>
public static class GitOperationSafetyGuard
{
    public static GitSafetyReview Review(string objective, IReadOnlyList<GitPlannedCommand> commands)
    {
        var request = Normalize(objective);
        var allowed = new List<GitPlannedCommand>();
        var stripped = new List<GitStrippedCommand>();

        foreach (var command in commands ?? Array.Empty<GitPlannedCommand>())
        {
            var decision = Tools.Git.GitCommandPolicy.Classify(command.Subcommand, command.Args);
            // Refused and blocked steps are stripped regardless of what the user asked for; only
            // destructive ones can be let through.
            if (!decision.Allowed || decision.OperationClass == Tools.Git.GitOperationClass.Blocked)
            {
                stripped.Add(new GitStrippedCommand
                {
                    Command = command,
                    Reason = "Refused: " + decision.Rationale,
                });
                continue;
            }

            // A destructive step passes only when the planner both flagged it as requested and
            // quoted words that actually appear in the objective.
            if (decision.OperationClass == Tools.Git.GitOperationClass.Destructive
                && !DeclaredAsRequested(command, request))
            {
                stripped.Add(new GitStrippedCommand
                {
                    Command = command,
                    Reason = "Removed a destructive command (git " + decision.Subcommand + ") that you did not explicitly ask for. " + decision.Rationale,
                });
                continue;
            }

            allowed.Add(command);
        }

        return new GitSafetyReview { AllowedCommands = allowed, Stripped = stripped };
    }

    private static bool DeclaredAsRequested(GitPlannedCommand command, string request)
    {
        // Both sides go through the same whitespace collapse and lowercasing, so "Reset  --HARD"
        // in the request matches a claim of "reset --hard"; punctuation and other wording
        // differences still fail.
        var claimed = Normalize(command.UserWords);
        return command.ExplicitlyRequested
               && claimed.Length > 0
               && request.Contains(claimed, StringComparison.Ordinal);
    }

    /// <summary>
    /// Splitting on null separators splits on all whitespace; runs collapse to a single space and a
    /// null input yields an empty string.
    /// </summary>
    private static string Normalize(string text)
        => string.Join(' ', (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .ToLowerInvariant();
}
