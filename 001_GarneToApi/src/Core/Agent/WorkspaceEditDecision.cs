/*
 * One decision and reason for one file. TimestampUtc is the UTC time at construction unless it is
 * set.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class WorkspaceEditDecision
{
    public string File { get; init; } = string.Empty;

    public string Decision { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;

    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
}
