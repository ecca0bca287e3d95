/*
 * Builds a syntax-only index of C# sources. It records type declarations with their methods,
 * properties and constructors, plus "inherits", "implements" and "uses" edges between type names.
 * Scan narrows the workspace index to .cs files and passes them to ScanFiles, which reads, hashes
 * and parses each file, collects symbols per file, and only then derives relationships across all
 * parsed files. Refresh rescans just the changed .cs paths, keeps the other symbols and hashes,
 * and rebuilds every relationship by reparsing the files left in the merged hash map. No
 * compilation or semantic model is involved, so all matching is by simple, case-insensitive type
 * name.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace GarneTo.Api.Core.Agent.Workspace.Symbols;

/// <summary>
/// Holds no fields, so each call builds a fresh SymbolGraph from disk and calls do not affect one
/// another.
/// </summary>
public sealed class CSharpSymbolScanner
{
    /// <summary>
    /// Throws on a null index; only SourceFiles with a .cs extension in any casing are scanned, as
    /// paths relative to WorkspaceRoot.
    /// </summary>
    public SymbolGraph Scan(
        WorkspaceIndex workspaceIndex,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workspaceIndex);

        var csPaths = workspaceIndex.SourceFiles
            .Where(path => string.Equals(Path.GetExtension(path), ".cs", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        return ScanFiles(workspaceIndex.WorkspaceRoot, csPaths, cancellationToken);
    }

    /// <summary>
    /// Paths are deduplicated case-insensitively and sorted, so the same input gives the same scan
    /// order. Relationships are extracted only after every file is parsed, because "uses" edges
    /// count only names found in the type lookup built from all scanned symbols.
    /// </summary>
    public SymbolGraph ScanFiles(
        string workspaceRoot,
        IReadOnlyList<string> relativePaths,
        CancellationToken cancellationToken = default)
    {
        var normalizedWorkspaceRoot = Path.GetFullPath(workspaceRoot);
        var symbols = new List<SymbolReference>();
        var relationships = new List<SymbolRelationship>();
        // Keys are normalized relative paths with forward slashes, compared case-insensitively,
        // matching how Refresh looks them up.
        var sourceHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var parsedFiles = new List<ParsedFile>();

        foreach (var relativePath in relativePaths.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Forward slashes become the platform separator so index paths written with '/'
            // resolve on any OS.
            var absolutePath = Path.Combine(normalizedWorkspaceRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
            // A missing file is skipped without error and gets no symbols or hash entry; Refresh
            // relies on this to drop deleted files.
            if (!File.Exists(absolutePath))
            {
                continue;
            }

            var content = File.ReadAllText(absolutePath);
            // ReadAllText decodes the file first, so the hash covers the text re-encoded as UTF-8,
            // and a file saved with or without a BOM hashes the same.
            sourceHashes[NormalizePath(relativePath)] = ComputeHash(content);

            var tree = CSharpSyntaxTree.ParseText(content, cancellationToken: cancellationToken);
            var root = tree.GetCompilationUnitRoot(cancellationToken);
            var parsedFile = new ParsedFile(NormalizePath(relativePath), root, tree);
            parsedFiles.Add(parsedFile);
            symbols.AddRange(ExtractSymbols(parsedFile));
        }

        relationships.AddRange(ExtractRelationships(parsedFiles, symbols));

        // Each "uses" edge from one type carries that type's start line, so repeated references to
        // the same target produce identical field values, which Distinct can merge under
        // SymbolRelationship's equality.
        return new SymbolGraph
        {
            IndexedAtUtc = DateTimeOffset.UtcNow,
            Symbols = symbols
                .OrderBy(symbol => symbol.FilePath, StringComparer.OrdinalIgnoreCase)
                .ThenBy(symbol => symbol.StartLine)
                .ToArray(),
            Relationships = relationships
                .Distinct()
                .OrderBy(relationship => relationship.FilePath, StringComparer.OrdinalIgnoreCase)
                .ThenBy(relationship => relationship.Line)
                .ToArray(),
            SourceFileHashes = sourceHashes
        };
    }

    /// <summary>
    /// Non-.cs paths are ignored. If none remain, the same graph instance comes back untouched,
    /// including its IndexedAtUtc.
    /// </summary>
    public SymbolGraph Refresh(
        string workspaceRoot,
        SymbolGraph existingGraph,
        IReadOnlyList<string> changedRelativePaths,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(existingGraph);

        var changed = changedRelativePaths
            .Where(path => string.Equals(Path.GetExtension(path), ".cs", StringComparison.OrdinalIgnoreCase))
            .Select(path => NormalizePath(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (changed.Count == 0)
        {
            return existingGraph;
        }

        // The relationships from this partial scan are not used, since its type lookup sees only
        // the changed files.
        var refreshed = ScanFiles(workspaceRoot, changed.ToArray(), cancellationToken);
        // Old symbols of every changed path are dropped, including deleted files, which the rescan
        // does not add back.
        var kept = existingGraph.Symbols
            .Where(symbol => !changed.Contains(NormalizePath(symbol.FilePath)))
            .ToArray();
        // Keys are re-normalized before the new hashes are overlaid, so a deleted changed file
        // ends with no entry at all.
        var mergedHashes = existingGraph.SourceFileHashes
            .Where(pair => !changed.Contains(NormalizePath(pair.Key)))
            .ToDictionary(pair => NormalizePath(pair.Key), pair => pair.Value, StringComparer.OrdinalIgnoreCase);

        foreach (var pair in refreshed.SourceFileHashes)
        {
            mergedHashes[NormalizePath(pair.Key)] = pair.Value;
        }

        var mergedSymbols = kept.Concat(refreshed.Symbols).ToArray();

        // Relationships are rebuilt across the whole merged file set, because a changed file can
        // add or remove type names that unchanged files reference; this reparses every remaining
        // file.
        return new SymbolGraph
        {
            IndexedAtUtc = DateTimeOffset.UtcNow,
            Symbols = mergedSymbols
                .OrderBy(symbol => symbol.FilePath, StringComparer.OrdinalIgnoreCase)
                .ThenBy(symbol => symbol.StartLine)
                .ToArray(),
            Relationships = RebuildRelationships(workspaceRoot, mergedSymbols, mergedHashes.Keys.ToArray(), cancellationToken),
            SourceFileHashes = mergedHashes
        };
    }

    /// <summary>
    /// DescendantNodes also yields nested types, each tagged with its nearest enclosing type as
    /// parent. Members are read from each type's direct Members only, so a nested type's methods
    /// belong to the nested type. Enums and delegates are not TypeDeclarationSyntax and produce no
    /// symbols.
    /// </summary>
    private static IReadOnlyList<SymbolReference> ExtractSymbols(ParsedFile parsedFile)
    {
        var symbols = new List<SymbolReference>();
        var typeDeclarations = parsedFile.Root
            .DescendantNodes()
            .OfType<TypeDeclarationSyntax>();

        foreach (var typeDeclaration in typeDeclarations)
        {
            var namespaceName = GetNamespace(typeDeclaration);
            var parentTypeName = typeDeclaration.Ancestors().OfType<TypeDeclarationSyntax>().FirstOrDefault()?.Identifier.ValueText;
            // Each base list entry is reduced to a bare identifier, e.g.
            // "System.Collections.Generic.List<int>" gives "List".
            var baseTypes = typeDeclaration.BaseList?.Types
                .Select(type => ExtractTypeName(type.Type.ToString()))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToArray()
                ?? [];
            var implemented = ResolveImplementedInterfaces(typeDeclaration, baseTypes);
            var inherited = ResolveBaseClasses(typeDeclaration, baseTypes);

            // RecordDeclarationSyntax covers both record classes and record structs, so both map
            // to Record.
            var typeKind = typeDeclaration switch
            {
                ClassDeclarationSyntax => CodeSymbolKind.Class,
                InterfaceDeclarationSyntax => CodeSymbolKind.Interface,
                StructDeclarationSyntax => CodeSymbolKind.Struct,
                RecordDeclarationSyntax => CodeSymbolKind.Record,
                _ => CodeSymbolKind.Class
            };

            // For a type, the signature argument is just its identifier; members below get their
            // first source line instead.
            symbols.Add(new SymbolReference(
                typeDeclaration.Identifier.ValueText,
                typeKind,
                parsedFile.RelativePath,
                GetStartLine(parsedFile.Tree, typeDeclaration),
                GetEndLine(parsedFile.Tree, typeDeclaration),
                namespaceName,
                parentTypeName,
                typeDeclaration.Identifier.ValueText,
                inherited,
                implemented));

            foreach (var method in typeDeclaration.Members.OfType<MethodDeclarationSyntax>())
            {
                // The signature drops attribute lists and keeps the first non-empty trimmed line.
                // For "public int Add(int a,\n int b)" that gives "public int Add(int a,";
                // ToString leaves out trivia, so doc comments never appear.
                symbols.Add(new SymbolReference(
                    method.Identifier.ValueText,
                    CodeSymbolKind.Method,
                    parsedFile.RelativePath,
                    GetStartLine(parsedFile.Tree, method),
                    GetEndLine(parsedFile.Tree, method),
                    namespaceName,
                    typeDeclaration.Identifier.ValueText,
                    method.WithAttributeLists(default).ToString().Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim()));
            }

            foreach (var property in typeDeclaration.Members.OfType<PropertyDeclarationSyntax>())
            {
                symbols.Add(new SymbolReference(
                    property.Identifier.ValueText,
                    CodeSymbolKind.Property,
                    parsedFile.RelativePath,
                    GetStartLine(parsedFile.Tree, property),
                    GetEndLine(parsedFile.Tree, property),
                    namespaceName,
                    typeDeclaration.Identifier.ValueText,
                    property.WithAttributeLists(default).ToString().Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim()));
            }

            foreach (var constructor in typeDeclaration.Members.OfType<ConstructorDeclarationSyntax>())
            {
                symbols.Add(new SymbolReference(
                    constructor.Identifier.ValueText,
                    CodeSymbolKind.Constructor,
                    parsedFile.RelativePath,
                    GetStartLine(parsedFile.Tree, constructor),
                    GetEndLine(parsedFile.Tree, constructor),
                    namespaceName,
                    typeDeclaration.Identifier.ValueText,
                    constructor.WithAttributeLists(default).ToString().Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim()));
            }
        }

        return symbols;
    }

    /// <summary>
    /// "inherits" and "implements" edges come from the lists already stored on each symbol and may
    /// point at types outside the workspace. "uses" edges are kept only for targets that match a
    /// scanned type name. Interfaces are left out of the first loop because their resolved lists
    /// are always empty.
    /// </summary>
    private static IReadOnlyList<SymbolRelationship> ExtractRelationships(
        IReadOnlyList<ParsedFile> parsedFiles,
        IReadOnlyList<SymbolReference> symbols)
    {
        var typeLookup = symbols
            .Where(symbol => symbol.Kind is CodeSymbolKind.Class
                or CodeSymbolKind.Interface
                or CodeSymbolKind.Struct
                or CodeSymbolKind.Record)
            .Select(symbol => symbol.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var relationships = new List<SymbolRelationship>();

        foreach (var symbol in symbols.Where(symbol => symbol.Kind is CodeSymbolKind.Class
                     or CodeSymbolKind.Struct
                     or CodeSymbolKind.Record))
        {
            foreach (var baseClass in symbol.BaseClasses)
            {
                relationships.Add(new SymbolRelationship(symbol.Name, baseClass, "inherits", symbol.FilePath, symbol.StartLine));
            }

            foreach (var implementedInterface in symbol.ImplementedInterfaces)
            {
                relationships.Add(new SymbolRelationship(symbol.Name, implementedInterface, "implements", symbol.FilePath, symbol.StartLine));
            }
        }

        foreach (var parsedFile in parsedFiles)
        {
            // The referenced names include members of nested types, so an outer type also "uses"
            // whatever its nested types reference.
            var typeDeclarations = parsedFile.Root.DescendantNodes().OfType<TypeDeclarationSyntax>();
            foreach (var typeDeclaration in typeDeclarations)
            {
                var typeName = typeDeclaration.Identifier.ValueText;
                var referencedTypes = ExtractReferencedTypeNames(typeDeclaration)
                    .Where(typeLookup.Contains);

                foreach (var referencedType in referencedTypes)
                {
                    // A type referring to its own name, compared case-insensitively, would create
                    // a self-edge and is skipped.
                    if (string.Equals(typeName, referencedType, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    relationships.Add(new SymbolRelationship(
                        typeName,
                        referencedType,
                        "uses",
                        parsedFile.RelativePath,
                        GetStartLine(parsedFile.Tree, typeDeclaration)));
                }
            }
        }

        return relationships;
    }

    /// <summary>
    /// Paths that are not .cs or no longer exist are skipped. The result is deduplicated and sorted
    /// the same way as in ScanFiles, so full and incremental graphs order their edges alike.
    /// </summary>
    private IReadOnlyList<SymbolRelationship> RebuildRelationships(
        string workspaceRoot,
        IReadOnlyList<SymbolReference> symbols,
        IReadOnlyList<string> relativePaths,
        CancellationToken cancellationToken)
    {
        var normalizedWorkspaceRoot = Path.GetFullPath(workspaceRoot);
        var parsedFiles = new List<ParsedFile>();
        foreach (var relativePath in relativePaths.Where(path => string.Equals(Path.GetExtension(path), ".cs", StringComparison.OrdinalIgnoreCase)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var absolutePath = Path.Combine(normalizedWorkspaceRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(absolutePath))
            {
                continue;
            }

            var content = File.ReadAllText(absolutePath);
            var tree = CSharpSyntaxTree.ParseText(content, cancellationToken: cancellationToken);
            parsedFiles.Add(new ParsedFile(NormalizePath(relativePath), tree.GetCompilationUnitRoot(cancellationToken), tree));
        }

        var relationships = ExtractRelationships(parsedFiles, symbols);
        return relationships
            .Distinct()
            .OrderBy(relationship => relationship.FilePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(relationship => relationship.Line)
            .ToArray();
    }

    /// <summary>
    /// Only parameter, field and property types count; locals, return types and base types do not.
    /// Generic arguments are lost, so "List&lt;Order&gt; items" yields "List", not "Order". Untyped
    /// lambda parameters have a null Type and are skipped through the empty-name check.
    /// </summary>
    private static IEnumerable<string> ExtractReferencedTypeNames(TypeDeclarationSyntax typeDeclaration)
    {
        foreach (var parameter in typeDeclaration.DescendantNodes().OfType<ParameterSyntax>())
        {
            var name = ExtractTypeName(parameter.Type?.ToString() ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(name))
            {
                yield return name;
            }
        }

        foreach (var field in typeDeclaration.DescendantNodes().OfType<FieldDeclarationSyntax>())
        {
            var name = ExtractTypeName(field.Declaration.Type.ToString());
            if (!string.IsNullOrWhiteSpace(name))
            {
                yield return name;
            }
        }

        foreach (var property in typeDeclaration.DescendantNodes().OfType<PropertyDeclarationSyntax>())
        {
            var name = ExtractTypeName(property.Type.ToString());
            if (!string.IsNullOrWhiteSpace(name))
            {
                yield return name;
            }
        }
    }

    /// <summary>
    /// Handles block and file-scoped namespaces but returns only the nearest one: "namespace A {
    /// namespace B { class C {} } }" gives "B" for C. Types outside any namespace get null.
    /// </summary>
    private static string? GetNamespace(SyntaxNode node)
    {
        return node.Ancestors().OfType<BaseNamespaceDeclarationSyntax>().FirstOrDefault()?.Name.ToString();
    }

    /// <summary>
    /// Uses a name heuristic. For classes and records, a first entry not starting with 'I' is taken
    /// as the base class and skipped. The rest survive only if they start with 'I' or contain
    /// "Interface". So "class C : Base, IFoo, Helper" gives [IFoo], and Helper is dropped. Structs
    /// have every entry checked.
    /// </summary>
    private static IReadOnlyList<string> ResolveImplementedInterfaces(TypeDeclarationSyntax typeDeclaration, IReadOnlyList<string> baseTypes)
    {
        if (typeDeclaration is InterfaceDeclarationSyntax)
        {
            return [];
        }

        var skipFirst = typeDeclaration is ClassDeclarationSyntax or RecordDeclarationSyntax
            && baseTypes.Count > 0
            && !baseTypes[0].StartsWith('I');

        return baseTypes
            .Skip(skipFirst ? 1 : 0)
            .Where(name => name.StartsWith('I') || name.Contains("Interface", StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>
    /// Only classes and records can report a base class, and only from the first entry, e.g. "class
    /// C : Base, IFoo" gives [Base]. A first entry starting with 'I', such as Item, is treated as
    /// an interface instead.
    /// </summary>
    private static IReadOnlyList<string> ResolveBaseClasses(TypeDeclarationSyntax typeDeclaration, IReadOnlyList<string> baseTypes)
    {
        if (baseTypes.Count == 0 || typeDeclaration is InterfaceDeclarationSyntax)
        {
            return [];
        }

        if (typeDeclaration is ClassDeclarationSyntax or RecordDeclarationSyntax && !baseTypes[0].StartsWith('I'))
        {
            return [baseTypes[0]];
        }

        return [];
    }

    /// <summary>
    /// Trace for " Ns.Item[]? ": trimming gives "Ns.Item[]", the array suffix is cut to "Ns.Item",
    /// and the last segment is "Item". The generic cut happens before the array check, so
    /// "List&lt;int&gt;[]" gives "List". The final filter strips other characters, so the tuple
    /// "(int, string)" becomes "intstring".
    /// </summary>
    private static string ExtractTypeName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim().Trim('?');
        var generic = normalized.IndexOf('<');
        if (generic >= 0)
        {
            normalized = normalized[..generic];
        }

        if (normalized.EndsWith("[]", StringComparison.Ordinal))
        {
            normalized = normalized[..^2];
        }

        var dotIndex = normalized.LastIndexOf('.');
        // A trailing dot leaves the string unsplit rather than producing an empty name.
        if (dotIndex >= 0 && dotIndex < normalized.Length - 1)
        {
            normalized = normalized[(dotIndex + 1)..];
        }

        return new string(normalized.Where(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray());
    }

    /// <summary>
    /// Roslyn lines are zero-based, so adding 1 gives editor line numbers. Span excludes trivia, so
    /// the start is the first attribute or keyword line, not a leading comment.
    /// </summary>
    private static int GetStartLine(SyntaxTree tree, SyntaxNode node)
    {
        return tree.GetLineSpan(node.Span).StartLinePosition.Line + 1;
    }

    private static int GetEndLine(SyntaxTree tree, SyntaxNode node)
    {
        return tree.GetLineSpan(node.Span).EndLinePosition.Line + 1;
    }

    /// <summary>
    /// Returns 64 uppercase hex characters for the 32-byte SHA-256 digest.
    /// </summary>
    private static string ComputeHash(string content)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(content));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// "\\src\\A.cs" becomes "src/A.cs". Case is kept as written, so lookups depend on the
    /// case-insensitive comparers used with these keys.
    /// </summary>
    private static string NormalizePath(string path)
    {
        return path.Replace('\\', '/').TrimStart('/');
    }

    /// <summary>
    /// The tree is kept beside the root because line numbers are mapped through
    /// SyntaxTree.GetLineSpan.
    /// </summary>
    private sealed record ParsedFile(
        string RelativePath,
        CompilationUnitSyntax Root,
        SyntaxTree Tree);
}
