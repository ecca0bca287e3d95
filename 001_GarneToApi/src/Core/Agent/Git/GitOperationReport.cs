/*
 * Turns a finished Git execution into one user-facing message. Compose walks the command outcomes
 * in order: each gets a tick or cross, failures add their first stderr line, and successful read
 * commands add a fenced, size-capped copy of stdout. It then appends the verification summary, its
 * warnings, and any steps the safety guard stripped.
 */
using System.Text;

namespace GarneTo.Api.Core.Agent.Git;

public sealed record GitOperationReportMessage(string Message, bool Succeeded);

/// <summary>
/// Composes the user-facing Git report: what ran,
/// its key output, what was verified, warnings, and what was refused. The
/// composer only reports exactly what happened — it never fabricates
/// command results or success.
/// </summary>
public static class GitOperationReport
{
    internal const int MaxOutputLines = 120;
    internal const int MaxOutputChars = 12_000;

    public static GitOperationReportMessage Compose(
        GitExecutionResult execution,
        GitVerification verification,
        IReadOnlyList<GitStrippedCommand> stripped)
    {
        var report = new StringBuilder();
        // A run that stopped early counts as a failure even if every outcome it recorded
        // succeeded.
        var succeeded = execution.AllSucceeded && !execution.StoppedEarly;

        report.AppendLine(succeeded ? "Done. I ran:" : "I ran into a problem. Here's what happened:");
        foreach (var outcome in execution.Outcomes)
        {
            report.Append(outcome.Succeeded ? "✓" : "✗").Append(" `").Append(Format(outcome.Command)).Append('`');
            if (!outcome.Succeeded && !string.IsNullOrWhiteSpace(outcome.Stderr))
            {
                // Only git's first stderr line is shown —
                // never the raw process dump.
                report.Append(" — ").Append(outcome.Stderr.Split('\n').FirstOrDefault()?.Trim());
            }

            report.AppendLine();

            // Only commands that GitCommandPolicy classes as Read get their stdout shown, so
            // output from mutating commands never appears.
            if (outcome.Succeeded && Reads(outcome.Command))
            {
                AppendOutput(report, outcome.Stdout);
            }
        }

        report.AppendLine();
        report.Append("Verified: ").AppendLine(verification.Summary);
        foreach (var warning in verification.Warnings)
        {
            report.Append("⚠ ").AppendLine(warning);
        }

        AppendStripped(report, stripped);
        return new GitOperationReportMessage(report.ToString().TrimEnd(), succeeded);
    }

    /// <summary>
    /// For example, subcommand "checkout" with args ["-b", "main"] gives "git checkout -b main",
    /// and "status" with no args gives "git status".
    /// </summary>
    public static string Format(GitPlannedCommand command)
        => command.Args.Count == 0
            ? $"git {command.Subcommand}"
            : $"git {command.Subcommand} {string.Join(' ', command.Args)}";

    internal static void AppendStripped(StringBuilder builder, IReadOnlyList<GitStrippedCommand> stripped)
    {
        // A null or empty list adds nothing, not even the blank separator line.
        if (stripped is null || stripped.Count == 0) return;
        builder.AppendLine();
        builder.AppendLine("For your safety I did NOT include these (they were destructive and not explicitly requested):");
        foreach (var item in stripped)
        {
            builder.Append("• `").Append(Format(item.Command)).Append("` — ").AppendLine(item.Reason);
        }
    }

    private static bool Reads(GitPlannedCommand command)
        => Tools.Git.GitCommandPolicy.Classify(command.Subcommand, command.Args).OperationClass
           == Tools.Git.GitOperationClass.Read;

    private static void AppendOutput(StringBuilder builder, string stdout)
    {
        // CRLF is normalised first so splitting on '\n' leaves no stray '\r'; whitespace-only
        // output is reported as "(no output)".
        var text = (stdout ?? string.Empty).Replace("\r\n", "\n").TrimEnd();
        if (text.Length == 0)
        {
            builder.AppendLine("  (no output)");
            return;
        }

        var lines = text.Split('\n');
        var kept = new List<string>();
        var chars = 0;
        foreach (var line in lines)
        {
            // Each kept line costs its length plus one for the newline, and the first line that
            // would break either cap ends the loop, so no later line is kept.
            if (kept.Count >= MaxOutputLines || chars + line.Length > MaxOutputChars) break;
            kept.Add(line);
            chars += line.Length + 1;
        }

        // Diff output may contain ``` itself; use a longer fence then.
        var fence = text.Contains("```", StringComparison.Ordinal) ? "````" : "```";
        builder.AppendLine(fence);
        foreach (var line in kept)
        {
            builder.AppendLine(line);
        }

        builder.AppendLine(fence);
        // For example, 200 lines with 120 kept prints "… 80 more lines not shown."
        if (kept.Count < lines.Length)
        {
            builder.Append("  … ").Append(lines.Length - kept.Count).AppendLine(" more lines not shown.");
        }
    }
}
