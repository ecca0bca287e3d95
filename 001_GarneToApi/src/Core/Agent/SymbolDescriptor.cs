/*
 * Immutable record naming a symbol by id, with optional descriptive fields, a line span and an
 * ordinal.
 */
namespace GarneTo.Api.Core.Agent;

public sealed record SymbolDescriptor(
    string SymbolId,
    string? Name,
    string? Kind,
    string? Signature,
    string? ContainerName,
    int? ParameterCount,
    int StartLine,
    int EndLine,
    int Ordinal);
