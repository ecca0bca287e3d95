namespace GarneTo.Api.Core.Agent.Memory;

/// <summary>
/// Immutable record representing a cross-session project memory entry.
/// </summary>
public sealed record ProjectMemoryEntry(
    string Name,
    string Description,
    string Type,
    string Body);
