/*
 * Defines how an interjection's text is classified against the current objective, and the record
 * that carries the result. The overload that takes waiting work drops that list by default and
 * calls the simpler overload, so only implementations that override it see queued tasks.
 * NullInterjectionClassifier ignores its inputs and returns a fixed classification.
 */
using System.ComponentModel.DataAnnotations;
using GarneTo.Api.Contracts;

namespace GarneTo.Api.Core.Agent.Interjection;

public interface IInterjectionClassifier
{
    Task<InterjectionClassification> ClassifyAsync(
        string interjectionText,
        string currentObjective,
        bool useLocal = false,
        AgentProviderSelection? providerSelection = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Overriding this overload is the only way to make use of waitingWork.
    /// </summary>
    Task<InterjectionClassification> ClassifyAsync(
        string interjectionText,
        string currentObjective,
        IReadOnlyList<QueuedTask> waitingWork,
        bool useLocal = false,
        AgentProviderSelection? providerSelection = null,
        CancellationToken cancellationToken = default) =>
        ClassifyAsync(interjectionText, currentObjective, useLocal, providerSelection, cancellationToken);
}

public sealed record InterjectionClassification
{
    public InterjectionKind Kind { get; init; }

    /// <summary>
    /// These annotations constrain values only when validation is run; the init accessors do not
    /// check them.
    /// </summary>
    [Range(0, 1)]
    public double Confidence { get; init; }

    [MaxLength(2000)]
    public string? Acknowledgement { get; init; }

    [ReadableIdentifier]
    public string? Placement { get; init; }

    /// <summary>
    /// The identifier length cap here is 64.
    /// </summary>
    [ReadableIdentifier(MaximumLength = 64)]
    public string? TargetId { get; init; }

    public QueuedReadOnlyAccess? ReadOnlyAccess { get; init; }
}

public sealed class NullInterjectionClassifier : IInterjectionClassifier
{
    /// <summary>
    /// The private constructor makes this the only instance.
    /// </summary>
    public static readonly NullInterjectionClassifier Instance = new();

    private NullInterjectionClassifier()
    {
    }

    public Task<InterjectionClassification> ClassifyAsync(
        string interjectionText,
        string currentObjective,
        bool useLocal = false,
        AgentProviderSelection? providerSelection = null,
        CancellationToken cancellationToken = default)
        => Task.FromResult(new InterjectionClassification
        {
            // Offline coordination is conservative: retained, but never addressed as a correction.
            Kind = InterjectionKind.NoteForLater,
            Confidence = .5,
        });
}
