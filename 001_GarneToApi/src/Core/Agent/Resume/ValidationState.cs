/*
 * Defines a validation-state store that keeps nothing and the state type it hands back for a
 * stream.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Resume;

public sealed class NullValidationStateStore : IValidationStateStore
{
    public static readonly NullValidationStateStore Instance = new();

    private NullValidationStateStore()
    {
    }

    public void RecordCommand(string streamId, ValidationCommandExecution execution)
    {
    }

    /// <summary>
    /// Each call builds a new state carrying only the stream id, with status "not_started", zero
    /// counts, no recent commands and LastUpdatedUtc set to now.
    /// </summary>
    public ValidationRunState GetState(string streamId)
    {
        return new ValidationRunState
        {
            StreamId = streamId
        };
    }
}

public sealed class ValidationRunState
{
    public string StreamId { get; init; } = string.Empty;

    public string Status { get; init; } = "not_started";

    public int CommandCount { get; init; }

    public int FailedCommandCount { get; init; }

    public DateTimeOffset LastUpdatedUtc { get; init; } = DateTimeOffset.UtcNow;

    public IReadOnlyList<ValidationCommandExecution> RecentCommands { get; init; } = Array.Empty<ValidationCommandExecution>();
}
