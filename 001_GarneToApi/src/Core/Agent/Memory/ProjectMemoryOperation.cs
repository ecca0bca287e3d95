namespace GarneTo.Api.Core.Agent.Memory;

/// <summary>
/// Immutable record representing a CRUD operation on project memory.
/// The <see cref="Op"/> field determines which operation to perform.
/// </summary>
public sealed record ProjectMemoryOperation(
    string Op,
    string Name,
    string? Description = null,
    string? Type = null,
    string? Body = null);
