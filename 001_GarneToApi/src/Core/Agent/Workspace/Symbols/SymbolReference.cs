/*
 * Describes one declared symbol with its location and context, and a labelled, directed
 * relationship between two symbols referred to by name.
 */
namespace GarneTo.Api.Core.Agent.Workspace.Symbols;

public sealed record SymbolReference(
    string Name,
    CodeSymbolKind Kind,
    string FilePath,
    int StartLine,
    int EndLine,
    string? Namespace = null,
    string? ContainingType = null,
    string? Signature = null,
    IReadOnlyList<string>? BaseClasses = null,
    IReadOnlyList<string>? ImplementedInterfaces = null)
{
    /// <summary>
    /// Null inheritance lists become empty arrays, so callers can enumerate them directly.
    /// </summary>
    public IReadOnlyList<string> BaseClasses { get; init; } =
        BaseClasses ?? Array.Empty<string>();

    public IReadOnlyList<string> ImplementedInterfaces { get; init; } =
        ImplementedInterfaces ?? Array.Empty<string>();

    /// <summary>
    /// Joins the non-blank parts with dots: Namespace "App", ContainingType null and Name "Run"
    /// give "App.Run".
    /// </summary>
    public string QualifiedName =>
        string.Join(".",
            new[]
            {
                Namespace,
                ContainingType,
                Name
            }.Where(part => !string.IsNullOrWhiteSpace(part)));
}

public sealed record SymbolRelationship(
    string FromSymbol,
    string ToSymbol,
    string RelationshipKind,
    string FilePath,
    int Line);
