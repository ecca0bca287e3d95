/*
 * Immutable records describe a background shell process at one moment, with its timing, exit state
 * and output counts, and the result of an attempt to start one.
 */
using System;

namespace GarneTo.Api.Core.Agent.Tools.Shell;

public sealed record BackgroundProcessSnapshot(
    string Handle,
    string Label,
    string Command,
    string WorkingDirectory,
    bool IsRunning,
    int? ExitCode,
    DateTimeOffset StartedAt,
    DateTimeOffset? ExitedAt,
    int ElapsedSeconds,
    int SilentSeconds,
    BackgroundTerminationReason TerminationReason,
    int BufferedChars,
    long TotalChars);

/// <summary>
/// The factories keep Process and Error exclusive: Started sets only the snapshot, and Failed sets
/// only the message.
/// </summary>
public sealed record BackgroundProcessStartResult(
    bool Succeeded,
    BackgroundProcessSnapshot? Process,
    string? Error)
{
    public static BackgroundProcessStartResult Started(BackgroundProcessSnapshot process)
        => new(true, process, null);

    public static BackgroundProcessStartResult Failed(string error)
        => new(false, null, error);
}
