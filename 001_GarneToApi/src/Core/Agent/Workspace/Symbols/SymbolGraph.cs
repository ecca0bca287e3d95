/*
 * Holds a snapshot of indexed code symbols and the relationships between them, along with when it
 * was indexed and per-file hashes, and answers lookups over it. All lookups compare names
 * case-insensitively and scan the full lists on each call. FindType builds on FindByName and keeps
 * its path-then-line ordering. FindMember and FindMethod return the first match in list order.
 * Blank queries give empty results from the lookups that return lists.
 */
namespace GarneTo.Api.Core.Agent.Workspace.Symbols;

public sealed class SymbolGraph
{
    public IReadOnlyList<SymbolReference> Symbols { get; init; } =
        Array.Empty<SymbolReference>();

    public IReadOnlyList<SymbolRelationship> Relationships { get; init; } =
        Array.Empty<SymbolRelationship>();

    /// <summary>
    /// Defaults to the moment the graph object is created, unless an initializer sets it.
    /// </summary>
    public DateTimeOffset IndexedAtUtc { get; init; } =
        DateTimeOffset.UtcNow;

    /// <summary>
    /// Only this default dictionary compares keys case-insensitively; a dictionary supplied through
    /// init keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> SourceFileHashes { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<SymbolReference> FindByName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return Array.Empty<SymbolReference>();
        }

        // Matches either the bare name or the dotted QualifiedName, so "Foo" and "Ns.Foo" both
        // find the same symbol. Sorting by path and then start line keeps the output stable.
        return Symbols
            .Where(symbol =>
                string.Equals(symbol.Name, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(symbol.QualifiedName, name, StringComparison.OrdinalIgnoreCase)
            )
            .OrderBy(symbol => symbol.FilePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(symbol => symbol.StartLine)
            .ToArray();
    }

    public SymbolReference? FindType(string typeName)
    {
        // Takes the first type-kind symbol in FindByName order, so when type names are duplicated,
        // the one in the alphabetically earliest file path wins.
        return FindByName(typeName).FirstOrDefault(symbol =>
            symbol.Kind is CodeSymbolKind.Class or
                           CodeSymbolKind.Interface or
                           CodeSymbolKind.Struct or
                           CodeSymbolKind.Enum);
    }

    public SymbolReference? FindMember(
        string typeName,
        string memberName)
    {
        // Matches symbols of any kind in list order. A null typeName also matches symbols whose
        // ContainingType is null.
        return Symbols.FirstOrDefault(symbol =>
            string.Equals(symbol.ContainingType, typeName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(symbol.Name, memberName, StringComparison.OrdinalIgnoreCase));
    }

    public SymbolReference? FindMethod(
        string typeName,
        string methodName)
    {
        // When a method is overloaded, only the first overload in list order is returned.
        return Symbols.FirstOrDefault(symbol =>
            symbol.Kind == CodeSymbolKind.Method &&
            string.Equals(symbol.ContainingType, typeName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(symbol.Name, methodName, StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<SymbolRelationship> FindRelationships(
        string symbolName)
    {
        if (string.IsNullOrWhiteSpace(symbolName))
        {
            return Array.Empty<SymbolRelationship>();
        }

        // Includes relationships in either direction, but compares the query with FromSymbol and
        // ToSymbol exactly as stored, so a bare name does not match a stored qualified one.
        return Relationships
            .Where(relationship =>
                string.Equals(relationship.FromSymbol, symbolName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(relationship.ToSymbol, symbolName, StringComparison.OrdinalIgnoreCase)
            )
            .OrderBy(relationship => relationship.FilePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(relationship => relationship.Line)
            .ToArray();
    }
}
