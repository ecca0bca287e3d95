/*
 * Describes how waiting on a background process ended, with its snapshot and captured output;
 * factories set the fields for each outcome.
 */
namespace GarneTo.Api.Core.Agent.Tools.Shell;

public sealed record BackgroundWaitResult(
    BackgroundWaitOutcome Outcome,
    BackgroundProcessSnapshot? Process,
    string Output,
    string? Error = null)
{
    /// <summary>
    /// Only a match or a plain exit counts as success; ExitedWithoutMatch and TimedOut still carry
    /// a snapshot and output but report failure.
    /// </summary>
    public bool Succeeded => Outcome is
        BackgroundWaitOutcome.Matched
        or BackgroundWaitOutcome.Exited;

    public static BackgroundWaitResult Matched(BackgroundProcessSnapshot p, string output)
        => new(BackgroundWaitOutcome.Matched, p, output, null);

    public static BackgroundWaitResult Exited(BackgroundProcessSnapshot p, string output)
        => new(BackgroundWaitOutcome.Exited, p, output, null);

    public static BackgroundWaitResult ExitedWithoutMatch(BackgroundProcessSnapshot p, string output)
        => new(BackgroundWaitOutcome.ExitedWithoutMatch, p, output, null);

    public static BackgroundWaitResult TimedOut(BackgroundProcessSnapshot p, string output)
        => new(BackgroundWaitOutcome.TimedOut, p, output, null);

    /// <summary>
    /// Invalid carries no snapshot and an empty output, only the error text.
    /// </summary>
    public static BackgroundWaitResult Invalid(string error)
        => new(BackgroundWaitOutcome.Invalid, null, string.Empty, error);
}
