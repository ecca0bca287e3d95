/*
 * Immutable value record describing one method's signature details, line span, ordinal and body
 * text.
 */
namespace GarneTo.Api.Core.Agent;

public sealed record MethodDescriptor(
    string Name,
    string Kind,
    string Signature,
    string ContainerName,
    string ReturnType,
    int ParameterCount,
    int StartLine,
    int EndLine,
    int Ordinal,
    string Body);
