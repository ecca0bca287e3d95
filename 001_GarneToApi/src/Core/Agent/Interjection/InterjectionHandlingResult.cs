namespace GarneTo.Api.Core.Agent.Interjection;

/// <summary>What a drain of the interjection channel left for the run to act on.</summary>
public sealed record InterjectionHandlingResult
{
    public static readonly InterjectionHandlingResult Empty = new();

    public bool StopRequested { get; init; }
    public string? StopAcknowledgement { get; init; }
    /// <summary>Messages kept as guidance for the rest of the run.</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];
    /// <summary>Messages that change the current objective.</summary>
    public IReadOnlyList<string> SteerDirectives { get; init; } = [];
    public int AnsweredCount { get; init; }
}

/// <summary>The outcome of running one queued read-only task beside the run.</summary>
public sealed record IndependentReadResult(IndependentReadDisposition Disposition, string? Answer = null);
