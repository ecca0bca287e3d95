/*
 * Reads C# source with the Roslyn compiler APIs to list method and constructor ranges, list type
 * and member symbols, find where a symbol is used, map dependencies between files, and check that
 * a line range parses without errors. The two cross-file services, ResolveReferences and
 * AnalyzeDependencies, work the same way: they parse each supplied file into a syntax tree,
 * compile all trees together against a shared, lazily built set of runtime assembly references,
 * and walk every tree in path order through its semantic model. File paths are normalized to
 * forward slashes with no leading slash before they are compared, used as keys or written to
 * results. Results are deduplicated by composite string keys, and edges are then sorted so the
 * same input gives the same output order.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class CSharpLanguageHandler : ILanguageHandler
{
    /// <summary>
    /// Built once, on first use, and shared by every instance and every compilation, so the runtime
    /// assembly list is scanned only one time per process.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<MetadataReference>> MetadataReferences = new(ResolveMetadataReferences);
    /// <summary>
    /// Using-directive names that mark a file as a test file. They are compared case-insensitively,
    /// so "Xunit" and "NUnit.Framework" both match.
    /// </summary>
    private static readonly HashSet<string> TestFrameworkUsings = new(StringComparer.OrdinalIgnoreCase)
    {
        "xunit",
        "nunit.framework",
        "microsoft.visualstudio.testtools.unittesting"
    };
    /// <summary>
    /// Attribute names that mark test code, with the "Attribute" suffix removed. IsTestFile strips
    /// that suffix before it looks a name up here.
    /// </summary>
    private static readonly HashSet<string> TestAttributeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "fact",
        "theory",
        "test",
        "testmethod",
        "testcase"
    };

    public string LanguageId => "csharp";

    public int Priority => 10;

    /// <summary>
    /// Either signal is enough: a fileType of "cs" in any case, or a path ending in ".cs".
    /// </summary>
    public bool CanHandle(string normalizedPath, string fileType)
    {
        return string.Equals(fileType, "cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith(".cs", StringComparison.OrdinalIgnoreCase);
    }

    public IReadOnlyList<MethodDescriptor> BuildEditRanges(
        LanguageDocument document,
        IReadOnlyList<CodeContextMember>? fallbackMembers = null)
    {
        // Methods and constructors come from a fresh parse of the content, and their lines are
        // offset by BaseLine. If the parse finds neither, the caller-supplied members are used
        // instead.
        var methods = ExtractCSharpMethods(document.Content, document.BaseLine);
        if (methods.Count > 0)
        {
            return methods;
        }

        // A null fallbackMembers becomes an empty list, so the shared helper never receives null.
        return LanguageHandlerShared.BuildFallbackRanges(document, fallbackMembers ?? Array.Empty<CodeContextMember>());
    }

    public IReadOnlyList<SymbolDescriptor> ExtractSymbols(LanguageDocument document, IReadOnlyList<CodeContextMember>? fallbackMembers = null)
    {
        // The Roslyn scan takes priority. The fallback members are used only when the scan yields
        // no types, methods or constructors.
        var symbols = ExtractCSharpSymbols(document.Content, document.BaseLine);
        if (symbols.Count > 0)
        {
            return symbols;
        }

        return LanguageHandlerShared.ExtractFallbackSymbols(fallbackMembers ?? Array.Empty<CodeContextMember>());
    }

    /// <summary>
    /// Finds usages of the definitions that the query selects by name, path and kinds. The count is
    /// capped at MaxUsages, and lines are 1-based. If no definitions match, the result has the
    /// query name and no entries.
    /// </summary>
    public UsageLanguageSearchResult ResolveReferences(UsageLanguageSearchContext context)
    {
        if (context.FilesByPath.Count == 0)
        {
            return UsageLanguageSearchResult.Empty;
        }

        // Each tree keeps its normalized path. TryCreateUsageEntry and TryGetSourcePath later read
        // FilePath back, so locations come out already normalized.
        var syntaxTrees = context.FilesByPath
            .Select(entry => CSharpSyntaxTree.ParseText(
                text: entry.Value,
                path: NormalizePath(entry.Key)))
            .ToArray();

        // All files go into one compilation so that symbols declared in one file resolve where
        // another file uses them. Reported diagnostics do not stop the analysis.
        var compilation = CSharpCompilation.Create(
            assemblyName: "GarneTo.UsageSearch",
            syntaxTrees: syntaxTrees,
            references: MetadataReferences.Value,
            options: new CSharpCompilationOptions(
                OutputKind.DynamicallyLinkedLibrary,
                reportSuppressedDiagnostics: false));

        // Kinds are trimmed and lower-cased, and blank entries are dropped. An empty set means
        // every kind is accepted in MatchesIncludedKinds.
        var includeKinds = context.Query.IncludeKinds
            .Where(kind => !string.IsNullOrWhiteSpace(kind))
            .Select(kind => kind.Trim().ToLowerInvariant())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var targetSymbolName = context.Query.Symbol?.Trim();
        var normalizedTargetPath = NormalizePath(context.Query.TargetPath);
        // This may return several symbols, for example every overload of a method name, and a
        // usage counts if it matches any of them.
        var definitions = ResolveTargetDefinitions(
            compilation,
            syntaxTrees,
            targetSymbolName,
            normalizedTargetPath,
            includeKinds);

        if (definitions.Count == 0)
        {
            return new UsageLanguageSearchResult(
                targetSymbolName ?? string.Empty,
                Array.Empty<SymbolUsageEntry>());
        }

        // When no name was asked for, the first non-blank definition name is reported. For
        // example, a path-only query whose first declared member is class Order reports "Order".
        var resolvedSymbolName = targetSymbolName
                                 ?? definitions.Select(symbol => symbol.Name).FirstOrDefault(symbol => !string.IsNullOrWhiteSpace(symbol))
                                 ?? string.Empty;

        var usages = new List<SymbolUsageEntry>();
        // The key combines path, name, usage type and line span. For example, on a single line
        // "svc.Run()" gives an invocation and a member access that are both "method_call" with the
        // same lines, so only one is kept. The inner "Run" identifier is still recorded separately
        // as "method_reference".
        var seenUsageKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Sorting trees by path, and checking the cap before each tree, make the kept usages the
        // first MaxUsages found in path order. A MaxUsages of zero or less exits before any tree
        // is read.
        foreach (var syntaxTree in syntaxTrees.OrderBy(tree => tree.FilePath, StringComparer.OrdinalIgnoreCase))
        {
            if (usages.Count >= context.Query.MaxUsages)
            {
                break;
            }

            var semanticModel = compilation.GetSemanticModel(syntaxTree);
            var root = syntaxTree.GetRoot();
            foreach (var node in root.DescendantNodes().Where(ShouldInspectNode))
            {
                // A node is skipped when it resolves to no symbol, when it matches no definition,
                // or when its key was already seen in an earlier node.
                if (!TryCreateUsageEntry(node, semanticModel, definitions, out var usage) ||
                    !seenUsageKeys.Add($"{NormalizePath(usage.FilePath)}|{usage.SymbolName}|{usage.UsageType}|{usage.StartLine}|{usage.EndLine}"))
                {
                    continue;
                }

                usages.Add(usage);
                if (usages.Count >= context.Query.MaxUsages)
                {
                    break;
                }
            }
        }

        // This makes a second pass on the same key and the same cap over the collected list before
        // it is returned as an array.
        var deduped = usages
            .DistinctBy(usage => $"{NormalizePath(usage.FilePath)}|{usage.SymbolName}|{usage.UsageType}|{usage.StartLine}|{usage.EndLine}", StringComparer.OrdinalIgnoreCase)
            .Take(context.Query.MaxUsages)
            .ToArray();

        return new UsageLanguageSearchResult(resolvedSymbolName, deduped);
    }

    /// <summary>
    /// Builds edges that point from a file that declares a type or method to a file that depends on
    /// it, and tags each file with roles. Self-edges are dropped, but the roles still count
    /// references within the same file.
    /// </summary>
    public DependencyLanguageAnalysis AnalyzeDependencies(DependencyLanguageAnalysisContext context)
    {
        if (context.FilesByPath.Count == 0)
        {
            return DependencyLanguageAnalysis.Empty;
        }

        var syntaxTrees = context.FilesByPath
            .Select(entry => CSharpSyntaxTree.ParseText(
                text: entry.Value,
                path: NormalizePath(entry.Key)))
            .ToArray();

        // This is the same compilation setup as ResolveReferences. A second compilation is needed
        // because this context carries its own file set.
        var compilation = CSharpCompilation.Create(
            assemblyName: "GarneTo.DependencyAnalysis",
            syntaxTrees: syntaxTrees,
            references: MetadataReferences.Value,
            options: new CSharpCompilationOptions(
                OutputKind.DynamicallyLinkedLibrary,
                reportSuppressedDiagnostics: false));

        // Two input keys that differ only in slashes or letter case normalize to the same path, so
        // roles for that path are merged with OR below.
        var fileRoles = new Dictionary<string, DependencyFileRole>(StringComparer.OrdinalIgnoreCase);
        // The key includes the reason text, so one file pair can carry several edges, for example
        // one for inheritance and one for a method call.
        var edges = new Dictionary<string, DependencyEdge>(StringComparer.Ordinal);

        // This is shared by all four analyzers through a delegate. It normalizes both paths and
        // the reason, and drops edges that have a blank end, a blank reason, or the same file at
        // both ends.
        void AddEdge(string definitionFile, string dependentFile, DependencyReasonKind reasonKind, string reason)
        {
            var normalizedDefinitionFile = NormalizePath(definitionFile);
            var normalizedDependentFile = NormalizePath(dependentFile);
            if (string.IsNullOrWhiteSpace(normalizedDefinitionFile) ||
                string.IsNullOrWhiteSpace(normalizedDependentFile) ||
                string.Equals(normalizedDefinitionFile, normalizedDependentFile, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var normalizedReason = NormalizeReason(reason);
            if (string.IsNullOrWhiteSpace(normalizedReason))
            {
                return;
            }

            var key = $"{normalizedDefinitionFile}|{normalizedDependentFile}|{reasonKind}|{normalizedReason}";
            // An identical key overwrites an equal edge. This is how repeated references, such as
            // partial class parts that each report the same base type, collapse into one edge.
            edges[key] = new DependencyEdge(normalizedDefinitionFile, normalizedDependentFile, reasonKind, normalizedReason);
        }

        foreach (var syntaxTree in syntaxTrees.OrderBy(item => item.FilePath, StringComparer.OrdinalIgnoreCase))
        {
            var currentPath = NormalizePath(syntaxTree.FilePath);
            var semanticModel = compilation.GetSemanticModel(syntaxTree);
            var root = syntaxTree.GetRoot();
            var role = DependencyFileRole.None;

            // Test detection is independent of the analyzers, so a test file can also gain
            // Consumer or other roles.
            if (IsTestFile(currentPath, root))
            {
                role |= DependencyFileRole.Test;
            }

            // Each analyzer ORs flags into the same role variable by ref and adds edges through
            // AddEdge. Their order changes only which edge object is stored last for an equal key.
            AnalyzeTypeDeclarations(currentPath, root, semanticModel, ref role, AddEdge);
            AnalyzeConstructorDependencies(currentPath, root, semanticModel, ref role, AddEdge);
            AnalyzeMethodCallSites(currentPath, root, semanticModel, ref role, AddEdge);
            AnalyzeTypeUsages(currentPath, root, semanticModel, ref role, AddEdge);

            // This merges the roles when an earlier tree normalized to the same path.
            if (fileRoles.TryGetValue(currentPath, out var existingRole))
            {
                fileRoles[currentPath] = existingRole | role;
            }
            else
            {
                fileRoles[currentPath] = role;
            }
        }

        // Edges are ordered by definition file, then dependent file, then reason, so output order
        // does not depend on the order of the dictionary.
        var orderedEdges = edges.Values
            .OrderBy(edge => edge.DefinitionFile, StringComparer.OrdinalIgnoreCase)
            .ThenBy(edge => edge.DependentFile, StringComparer.OrdinalIgnoreCase)
            .ThenBy(edge => edge.Reason, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new DependencyLanguageAnalysis(orderedEdges, fileRoles);
    }

    /// <summary>
    /// startLine and endLine are 1-based and inclusive. The whole content is parsed, and the range
    /// fails only if an error diagnostic starts inside it.
    /// </summary>
    public SyntaxBoundaryValidationResult ValidateSyntaxBoundaries(string? content, int startLine, int endLine)
    {
        // This rejects a start of zero or less and a reversed range before any parsing. For
        // example, (0, 3) and (5, 4) both fail here.
        if (startLine <= 0 || endLine < startLine)
        {
            return new SyntaxBoundaryValidationResult(false, "Invalid boundary range.");
        }

        var text = content ?? string.Empty;
        var tree = CSharpSyntaxTree.ParseText(text);
        var root = tree.GetRoot();
        // A null or empty content parses to one empty line. Because of that, the range (1, 1)
        // passes the count check on empty input.
        var totalLines = root.SyntaxTree.GetText().Lines.Count;

        if (startLine > totalLines || endLine > totalLines)
        {
            return new SyntaxBoundaryValidationResult(false, "Boundary exceeds document line count.");
        }

        // Only errors count, and only by their start line. An error that starts above startLine
        // but spans into the range does not fail the check.
        var diagnostics = tree.GetDiagnostics();
        foreach (var diagnostic in diagnostics)
        {
            if (diagnostic.Severity != DiagnosticSeverity.Error)
            {
                continue;
            }

            var span = diagnostic.Location.GetLineSpan();
            // Roslyn line positions are 0-based, so 1 is added to compare them with the 1-based
            // boundaries.
            var diagnosticStartLine = span.StartLinePosition.Line + 1;
            if (diagnosticStartLine >= startLine && diagnosticStartLine <= endLine)
            {
                // The first error found inside the range decides the result, and its message is
                // returned as the reason.
                return new SyntaxBoundaryValidationResult(false, diagnostic.GetMessage());
            }
        }

        return new SyntaxBoundaryValidationResult(true);
    }

    /// <summary>
    /// Lines are baseLine plus the 0-based parse line. With baseLine 1 and a method on the third
    /// line of the content, StartLine is 3.
    /// </summary>
    private static IReadOnlyList<MethodDescriptor> ExtractCSharpMethods(string content, int baseLine)
    {
        var tree = CSharpSyntaxTree.ParseText(content);
        var root = tree.GetRoot();
        var methods = new List<MethodDescriptor>();
        var ordinal = 0;

        // DescendantNodes includes nested types, so methods of nested classes are listed too.
        // Local functions are a different syntax kind and are not listed.
        foreach (var method in root.DescendantNodes().OfType<MethodDeclarationSyntax>())
        {
            var span = tree.GetLineSpan(method.Span);
            var startLine = baseLine + span.StartLinePosition.Line;
            var endLine = baseLine + span.EndLinePosition.Line;
            // The signature is the declaration with its block or expression body removed,
            // reformatted with four-space indentation and CRLF line breaks, and trimmed.
            var signature = method.WithBody(null).WithExpressionBody(null).NormalizeWhitespace("    ", "\r\n").ToFullString().Trim();

            // ContainerName is taken from the direct parent only. It is null when the parent is
            // not a class, struct, interface or record declaration.
            methods.Add(new MethodDescriptor(
                Name: method.Identifier.ValueText,
                Kind: "method",
                Signature: signature,
                ContainerName: (method.Parent as TypeDeclarationSyntax)?.Identifier.ValueText,
                ReturnType: method.ReturnType.ToString().Trim(),
                ParameterCount: method.ParameterList.Parameters.Count,
                StartLine: startLine,
                EndLine: endLine,
                Ordinal: ordinal++,
                Body: method.ToFullString()));
        }

        // Constructors are collected after all methods, so the first ordinals follow scan order
        // rather than position in the file.
        foreach (var constructor in root.DescendantNodes().OfType<ConstructorDeclarationSyntax>())
        {
            var span = tree.GetLineSpan(constructor.Span);
            var startLine = baseLine + span.StartLinePosition.Line;
            var endLine = baseLine + span.EndLinePosition.Line;
            var signature = constructor.WithBody(null).WithExpressionBody(null).NormalizeWhitespace("    ", "\r\n").ToFullString().Trim();

            methods.Add(new MethodDescriptor(
                Name: constructor.Identifier.ValueText,
                Kind: "constructor",
                Signature: signature,
                ContainerName: (constructor.Parent as TypeDeclarationSyntax)?.Identifier.ValueText,
                ReturnType: null,
                ParameterCount: constructor.ParameterList.Parameters.Count,
                StartLine: startLine,
                EndLine: endLine,
                Ordinal: ordinal++,
                Body: constructor.ToFullString()));
        }

        return methods
            .OrderBy(method => method.StartLine)
            .Select((method, index) => method with { Ordinal = index })
            .ToArray();
    }

    /// <summary>
    /// Types are recorded at their identifier's line only, not their full span. Methods and
    /// constructors come from ExtractCSharpMethods with their full spans.
    /// </summary>
    private static IReadOnlyList<SymbolDescriptor> ExtractCSharpSymbols(string content, int baseLine)
    {
        var tree = CSharpSyntaxTree.ParseText(content);
        var root = tree.GetRoot();
        var symbols = new List<SymbolDescriptor>();

        // Enums and delegates are not TypeDeclarationSyntax, so they are not listed. Record
        // structs fall into the "type" kind.
        foreach (var typeDeclaration in root.DescendantNodes().OfType<TypeDeclarationSyntax>())
        {
            var typeSpan = tree.GetLineSpan(typeDeclaration.Identifier.Span);
            var typeKind = typeDeclaration.Kind() switch
            {
                SyntaxKind.ClassDeclaration => "class",
                SyntaxKind.InterfaceDeclaration => "interface",
                SyntaxKind.StructDeclaration => "struct",
                SyntaxKind.RecordDeclaration => "record",
                _ => "type"
            };

            // The name is passed as both name and signature to BuildSymbolId. For type kinds only
            // the name is used, giving for example "Outer.Inner" for a nested class.
            var className = typeDeclaration.Identifier.ValueText;
            symbols.Add(new SymbolDescriptor(
                SymbolId: BuildSymbolId(typeKind, className, typeDeclaration.Identifier.ValueText, GetContainingTypeName(typeDeclaration.Parent)),
                Name: className,
                Kind: typeKind,
                Signature: typeDeclaration.Identifier.ValueText,
                ContainerName: GetContainingTypeName(typeDeclaration.Parent),
                ParameterCount: null,
                StartLine: baseLine + typeSpan.StartLinePosition.Line,
                EndLine: baseLine + typeSpan.EndLinePosition.Line,
                Ordinal: symbols.Count));
        }

        // Methods keep the ordinals from ExtractCSharpMethods, while types are numbered 0, 1, 2 in
        // declaration order. The two ranges can share numbers.
        var methodSymbols = ExtractCSharpMethods(content, baseLine)
            .Select(method => new SymbolDescriptor(
                SymbolId: BuildSymbolId(method.Kind, method.Name, method.Signature, method.ContainerName),
                Name: method.Name,
                Kind: method.Kind,
                Signature: method.Signature,
                ContainerName: method.ContainerName,
                ParameterCount: method.ParameterCount,
                StartLine: method.StartLine,
                EndLine: method.EndLine,
                Ordinal: method.Ordinal));

        symbols.AddRange(methodSymbols);
        // After sorting by line, the first symbol for each id is kept, compared
        // case-insensitively. For example, two parts of a partial class with the same name leave
        // only the part on the earlier line.
        return symbols
            .OrderBy(symbol => symbol.StartLine)
            .DistinctBy(symbol => symbol.SymbolId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The first pass limits the search to the target path when one is given. If that finds nothing
    /// and a name was asked for, a second pass searches every file by name and kinds.
    /// </summary>
    private static List<ISymbol> ResolveTargetDefinitions(
        CSharpCompilation compilation,
        IReadOnlyList<SyntaxTree> syntaxTrees,
        string? targetSymbolName,
        string normalizedTargetPath,
        IReadOnlySet<string> includeKinds)
    {
        var resolved = new List<ISymbol>();
        foreach (var tree in syntaxTrees)
        {
            var filePath = NormalizePath(tree.FilePath);
            // A blank target path lets every file through. With both name and path blank, every
            // supported member in every file that passes the kind filter becomes a definition.
            if (!string.IsNullOrWhiteSpace(normalizedTargetPath) &&
                !string.Equals(filePath, normalizedTargetPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var semanticModel = compilation.GetSemanticModel(tree);
            var root = tree.GetRoot();
            foreach (var member in root.DescendantNodes().OfType<MemberDeclarationSyntax>())
            {
                // Types, methods, constructors, properties and fields are resolved. A field
                // declaration such as "int a, b;" contributes only its first declared variable.
                // Other members, such as enums and events, are skipped.
                var symbol = member switch
                {
                    TypeDeclarationSyntax typeDeclaration => semanticModel.GetDeclaredSymbol(typeDeclaration),
                    MethodDeclarationSyntax methodDeclaration => semanticModel.GetDeclaredSymbol(methodDeclaration),
                    ConstructorDeclarationSyntax constructorDeclaration => semanticModel.GetDeclaredSymbol(constructorDeclaration),
                    PropertyDeclarationSyntax propertyDeclaration => semanticModel.GetDeclaredSymbol(propertyDeclaration),
                    FieldDeclarationSyntax fieldDeclaration => fieldDeclaration.Declaration.Variables
                        .Select(variable => semanticModel.GetDeclaredSymbol(variable))
                        .FirstOrDefault(candidate => candidate is not null),
                    _ => null
                };

                // The kind filter is applied before the name test, so a name match of the wrong
                // kind is never returned.
                if (symbol is null || !MatchesIncludedKinds(symbol, includeKinds))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(targetSymbolName) && !MatchesSymbolName(symbol, targetSymbolName))
                {
                    continue;
                }

                resolved.Add(symbol);
            }
        }

        // A first pass that returns symbols skips the wider search entirely, even if the name also
        // exists in other files.
        if (resolved.Count > 0)
        {
            return resolved;
        }

        // Without a name there is nothing to look for outside the target path, so the empty list
        // is returned.
        if (string.IsNullOrWhiteSpace(targetSymbolName))
        {
            return resolved;
        }

        // This fallback ignores the target path. For example, a query for "Run" with path
        // "src/A.cs", where Run is declared only in B.cs, still finds it here.
        foreach (var tree in syntaxTrees)
        {
            var semanticModel = compilation.GetSemanticModel(tree);
            var root = tree.GetRoot();
            foreach (var member in root.DescendantNodes().OfType<MemberDeclarationSyntax>())
            {
                var symbol = member switch
                {
                    TypeDeclarationSyntax typeDeclaration => semanticModel.GetDeclaredSymbol(typeDeclaration),
                    MethodDeclarationSyntax methodDeclaration => semanticModel.GetDeclaredSymbol(methodDeclaration),
                    ConstructorDeclarationSyntax constructorDeclaration => semanticModel.GetDeclaredSymbol(constructorDeclaration),
                    PropertyDeclarationSyntax propertyDeclaration => semanticModel.GetDeclaredSymbol(propertyDeclaration),
                    FieldDeclarationSyntax fieldDeclaration => fieldDeclaration.Declaration.Variables
                        .Select(variable => semanticModel.GetDeclaredSymbol(variable))
                        .FirstOrDefault(candidate => candidate is not null),
                    _ => null
                };

                if (symbol is null || !MatchesIncludedKinds(symbol, includeKinds))
                {
                    continue;
                }

                if (!MatchesSymbolName(symbol, targetSymbolName))
                {
                    continue;
                }

                resolved.Add(symbol);
            }
        }

        return resolved;
    }

    /// <summary>
    /// These node kinds can refer to a symbol by name or by call. A single call can therefore match
    /// through several nested nodes, such as the invocation, the member access and the identifier.
    /// </summary>
    private static bool ShouldInspectNode(SyntaxNode node)
    {
        return node is InvocationExpressionSyntax
               or ObjectCreationExpressionSyntax
               or IdentifierNameSyntax
               or MemberAccessExpressionSyntax
               or AttributeSyntax;
    }

    /// <summary>
    /// usage is only meaningful when this returns true. On false it is left null behind the
    /// null-forgiving assignment.
    /// </summary>
    private static bool TryCreateUsageEntry(
        SyntaxNode node,
        SemanticModel semanticModel,
        IReadOnlyList<ISymbol> definitions,
        out SymbolUsageEntry usage)
    {
        usage = null!;
        var symbolInfo = semanticModel.GetSymbolInfo(node);
        // When binding fails or is ambiguous, for example in an overload that does not resolve,
        // the first candidate symbol is used instead of nothing.
        var symbol = symbolInfo.Symbol ?? symbolInfo.CandidateSymbols.FirstOrDefault();
        if (symbol is null)
        {
            return false;
        }

        // The first matching definition names the entry. That is the definition's own name, not
        // the text written at the usage site.
        var matchedDefinition = definitions.FirstOrDefault(definition => SymbolMatches(definition, symbol));
        if (matchedDefinition is null)
        {
            return false;
        }

        // Paths come from the tree, which was already normalized. Lines are converted from 0-based
        // to 1-based.
        var usageSpan = node.GetLocation().GetLineSpan();
        usage = new SymbolUsageEntry
        {
            FilePath = NormalizePath(usageSpan.Path),
            SymbolName = matchedDefinition.Name,
            UsageType = ResolveUsageType(node, matchedDefinition),
            StartLine = usageSpan.StartLinePosition.Line + 1,
            EndLine = usageSpan.EndLinePosition.Line + 1
        };
        return true;
    }

    /// <summary>
    /// Matching is attempted in three ways. The first compares by original definition, so a usage
    /// of a constructed generic such as Box&lt;int&gt;.Get matches the definition Box&lt;T&gt;.Get.
    /// The second handles extension methods called as instance methods, which match through
    /// ReducedFrom. The third walks the override chain, so a call that binds to Derived.Run matches
    /// a definition of Base.Run.
    /// </summary>
    private static bool SymbolMatches(ISymbol definition, ISymbol usageSymbol)
    {
        if (SymbolEqualityComparer.Default.Equals(definition.OriginalDefinition, usageSymbol.OriginalDefinition) ||
            SymbolEqualityComparer.Default.Equals(definition, usageSymbol))
        {
            return true;
        }

        if (usageSymbol is IMethodSymbol { ReducedFrom: not null } reducedMethod &&
            SymbolEqualityComparer.Default.Equals(definition.OriginalDefinition, reducedMethod.ReducedFrom.OriginalDefinition))
        {
            return true;
        }

        // The walk goes only upward from the called method. A definition that is itself an
        // override does not match a call that binds to the base method.
        if (usageSymbol is IMethodSymbol method)
        {
            var overridden = method.OverriddenMethod;
            while (overridden is not null)
            {
                if (SymbolEqualityComparer.Default.Equals(definition.OriginalDefinition, overridden.OriginalDefinition))
                {
                    return true;
                }

                overridden = overridden.OverriddenMethod;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps a symbol to the query's kind words. For example, an interface gives "interface"; any
    /// other named type gives "class", plus "dto" for names ending in Dto, Request or Response;
    /// methods and constructors give "method"; constants give "constant" and "field".
    /// </summary>
    private static bool MatchesIncludedKinds(ISymbol symbol, IReadOnlySet<string> includeKinds)
    {
        if (includeKinds.Count == 0)
        {
            return true;
        }

        var normalizedKinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        switch (symbol)
        {
            // Structs, enums, records and delegates are not interfaces, so they all count as
            // "class" here.
            case INamedTypeSymbol type:
            {
                if (type.TypeKind == TypeKind.Interface)
                {
                    normalizedKinds.Add("interface");
                }
                else
                {
                    normalizedKinds.Add("class");

                    if (IsDtoLikeType(type.Name))
                    {
                        normalizedKinds.Add("dto");
                    }
                }

                break;
            }
            case IMethodSymbol:
                normalizedKinds.Add("method");
                break;
            case IFieldSymbol field:
            {
                if (field.IsConst)
                {
                    normalizedKinds.Add("constant");
                    normalizedKinds.Add("field");
                }
                else
                {
                    normalizedKinds.Add("field");
                }
                break;
            }
        }

        // Symbols with no mapped word fall back to the lower-cased SymbolKind name. For example, a
        // property is matched by "property".
        if (normalizedKinds.Count == 0)
        {
            return includeKinds.Contains(symbol.Kind.ToString().ToLowerInvariant());
        }

        return normalizedKinds.Any(includeKinds.Contains);
    }

    /// <summary>
    /// The name matches when it equals the symbol name, ignoring case, or when its letters, digits
    /// and underscores appear in the symbol's display string. For example, "order" matches
    /// OrderDto, and "Run" matches RunAll.
    /// </summary>
    private static bool MatchesSymbolName(ISymbol symbol, string expectedName)
    {
        var normalizedExpected = NormalizeToken(expectedName);
        // A name made only of punctuation, such as "()", normalizes to empty and never matches,
        // even if it equals the symbol name.
        if (string.IsNullOrWhiteSpace(normalizedExpected))
        {
            return false;
        }

        if (string.Equals(symbol.Name, expectedName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var display = symbol.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat);
        return NormalizeToken(display).Contains(normalizedExpected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Labels a usage by the kind of definition it matched. Method usages are further split by the
    /// kind of node they came from.
    /// </summary>
    private static string ResolveUsageType(SyntaxNode node, ISymbol symbol)
    {
        if (symbol is IMethodSymbol)
        {
            // An object creation or attribute resolves to a constructor and is reported as
            // "method_reference", as is a bare method name.
            if (node is InvocationExpressionSyntax or MemberAccessExpressionSyntax)
            {
                return "method_call";
            }

            return "method_reference";
        }

        if (symbol is IFieldSymbol { IsConst: true })
        {
            return "constant_reference";
        }

        // Interface is checked before the DTO name test, so an interface named IOrderRequest is
        // reported as "interface_reference".
        if (symbol is INamedTypeSymbol typeSymbol)
        {
            if (typeSymbol.TypeKind == TypeKind.Interface)
            {
                return "interface_reference";
            }

            if (IsDtoLikeType(typeSymbol.Name))
            {
                return "dto_usage";
            }

            return "type_reference";
        }

        return "symbol_reference";
    }

    /// <summary>
    /// Marks a file as Contract when it declares an interface or a type with a DTO-style name.
    /// Marks it as Implementation when a class or struct has a source-declared base type or
    /// directly declared interface, and adds an edge for each of those.
    /// </summary>
    private static void AnalyzeTypeDeclarations(
        string currentPath,
        SyntaxNode root,
        SemanticModel semanticModel,
        ref DependencyFileRole role,
        Action<string, string, DependencyReasonKind, string> addEdge)
    {
        foreach (var typeDeclaration in root.DescendantNodes().OfType<TypeDeclarationSyntax>())
        {
            var typeSymbol = semanticModel.GetDeclaredSymbol(typeDeclaration);
            if (typeSymbol is null)
            {
                continue;
            }

            if (typeSymbol.TypeKind == TypeKind.Interface || IsDtoLikeType(typeSymbol.Name))
            {
                role |= DependencyFileRole.Contract;
            }

            // Interfaces lists only directly declared interfaces, so one inherited through a base
            // class does not count. Base types are ignored when they are error types,
            // System.Object, or declared outside the compiled files.
            var isImplementation =
                typeSymbol.Interfaces.Any(iface =>
                    !string.IsNullOrWhiteSpace(TryGetSourcePath(iface))) ||
                (typeSymbol.BaseType is not null &&
                 typeSymbol.BaseType.TypeKind != TypeKind.Error &&
                 typeSymbol.BaseType.SpecialType != SpecialType.System_Object &&
                 !string.IsNullOrWhiteSpace(TryGetSourcePath(typeSymbol.BaseType)));

            // The "is Class or Struct" pattern applies only to TypeKind, so this reads as
            // isImplementation AND (class or struct).
            if (isImplementation && typeSymbol.TypeKind is TypeKind.Class or TypeKind.Struct)
            {
                role |= DependencyFileRole.Implementation;
            }

            foreach (var iface in typeSymbol.Interfaces)
            {
                var definitionFile = TryGetSourcePath(iface);
                if (string.IsNullOrWhiteSpace(definitionFile))
                {
                    continue;
                }

                addEdge(definitionFile, currentPath, DependencyReasonKind.InterfaceImplementation, $"implements interface {iface.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat)}");
            }

            // This is the same base-type filter as above. A base type from a referenced assembly
            // has no source path and gives no edge.
            if (typeSymbol.BaseType is not null &&
                typeSymbol.BaseType.TypeKind != TypeKind.Error &&
                typeSymbol.BaseType.SpecialType != SpecialType.System_Object)
            {
                var definitionFile = TryGetSourcePath(typeSymbol.BaseType);
                if (!string.IsNullOrWhiteSpace(definitionFile))
                {
                    addEdge(definitionFile, currentPath, DependencyReasonKind.Inheritance, $"inherits from {typeSymbol.BaseType.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat)}");
                }
            }
        }
    }

    /// <summary>
    /// Each constructor parameter whose type, or its generic original, is declared in the compiled
    /// files adds a ConstructorInjection edge. For example, IRepo&lt;Order&gt; points at the file
    /// that declares IRepo&lt;T&gt;.
    /// </summary>
    private static void AnalyzeConstructorDependencies(
        string currentPath,
        SyntaxNode root,
        SemanticModel semanticModel,
        ref DependencyFileRole role,
        Action<string, string, DependencyReasonKind, string> addEdge)
    {
        foreach (var constructor in root.DescendantNodes().OfType<ConstructorDeclarationSyntax>())
        {
            var constructorSymbol = semanticModel.GetDeclaredSymbol(constructor);
            if (constructorSymbol is null)
            {
                continue;
            }

            foreach (var parameter in constructorSymbol.Parameters)
            {
                var definitionFile = TryGetSourcePath(parameter.Type);
                if (string.IsNullOrWhiteSpace(definitionFile))
                {
                    continue;
                }

                // The DTO test uses the bare type name, without type arguments, while the reason
                // text uses the display name.
                var typeName = parameter.Type.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat);
                var reason = IsDtoLikeType(parameter.Type.Name)
                    ? $"uses DTO/request/response dependency {typeName} in constructor injection"
                    : $"injects dependency {typeName} in constructor";

                addEdge(definitionFile, currentPath, DependencyReasonKind.ConstructorInjection, reason);
                // Consumer is set even when AddEdge drops the edge because the parameter type is
                // declared in the same file.
                role |= DependencyFileRole.Consumer;
            }
        }
    }

    /// <summary>
    /// Every invocation that binds, or has a method candidate, declared in the compiled files adds
    /// a MethodCall edge from the method's file to this file.
    /// </summary>
    private static void AnalyzeMethodCallSites(
        string currentPath,
        SyntaxNode root,
        SemanticModel semanticModel,
        ref DependencyFileRole role,
        Action<string, string, DependencyReasonKind, string> addEdge)
    {
        foreach (var invocation in root.DescendantNodes().OfType<InvocationExpressionSyntax>())
        {
            var symbolInfo = semanticModel.GetSymbolInfo(invocation);
            // Candidate methods cover calls whose overload does not resolve, so a call with wrong
            // arguments still produces an edge.
            var method = symbolInfo.Symbol as IMethodSymbol ?? symbolInfo.CandidateSymbols.OfType<IMethodSymbol>().FirstOrDefault();
            if (method is null)
            {
                continue;
            }

            var definitionFile = TryGetSourcePath(method);
            if (string.IsNullOrWhiteSpace(definitionFile))
            {
                continue;
            }

            // The reason names the containing type when there is one, for example "calls method
            // OrderService.Save".
            var methodName = method.ContainingType?.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat);
            var reason = string.IsNullOrWhiteSpace(methodName)
                ? $"calls method {method.Name}"
                : $"calls method {methodName}.{method.Name}";

            addEdge(definitionFile, currentPath, DependencyReasonKind.MethodCall, reason);
            role |= DependencyFileRole.Consumer;
        }
    }

    /// <summary>
    /// Records every type reference whose named type is declared in the compiled files, labelled as
    /// a DTO usage or a general reference.
    /// </summary>
    private static void AnalyzeTypeUsages(
        string currentPath,
        SyntaxNode root,
        SemanticModel semanticModel,
        ref DependencyFileRole role,
        Action<string, string, DependencyReasonKind, string> addEdge)
    {
        // IdentifierNameSyntax is a TypeSyntax, so plain identifiers in expressions are visited as
        // well. GetTypeInfo then gives the expression's type, and a local named order of type
        // OrderDto adds a DtoUsage edge.
        foreach (var typeSyntax in root.DescendantNodes().OfType<TypeSyntax>())
        {
            // Arrays, pointers, type parameters and unresolved names are not named types with a
            // real kind, so they are skipped.
            if (semanticModel.GetTypeInfo(typeSyntax).Type is not INamedTypeSymbol typeSymbol ||
                typeSymbol.TypeKind == TypeKind.Error)
            {
                continue;
            }

            var definitionFile = TryGetSourcePath(typeSymbol);
            if (string.IsNullOrWhiteSpace(definitionFile))
            {
                continue;
            }

            var typeName = typeSymbol.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat);
            if (IsDtoLikeType(typeSymbol.Name))
            {
                addEdge(definitionFile, currentPath, DependencyReasonKind.DtoUsage, $"uses DTO/request/response type {typeName}");
            }
            else
            {
                addEdge(definitionFile, currentPath, DependencyReasonKind.SymbolReference, $"references type {typeName}");
            }

            // Consumer is set for every resolved source type, including types declared in this
            // same file.
            role |= DependencyFileRole.Consumer;
        }
    }

    /// <summary>
    /// The checks run from cheapest to most expensive: the path, then the using directives, then
    /// every attribute in the file. The first hit returns true.
    /// </summary>
    private static bool IsTestFile(string path, SyntaxNode root)
    {
        // For example, "src/App.Tests/Foo.cs" matches ".tests/", and "src/OrderTests.cs" matches
        // the file-name suffix.
        if (path.Contains("/tests/", StringComparison.OrdinalIgnoreCase) ||
            path.Contains(".tests/", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith("Tests.cs", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only top-level usings of the compilation unit are checked. Usings declared inside a
        // namespace block are not seen here.
        if (root is CompilationUnitSyntax compilationUnit &&
            compilationUnit.Usings.Any(usingDirective => TestFrameworkUsings.Contains(usingDirective.Name?.ToString() ?? string.Empty)))
        {
            return true;
        }

        return root.DescendantNodes().OfType<AttributeSyntax>().Any(attribute =>
        {
            var name = attribute.Name.ToString();
            // The last dotted segment is kept, so "Xunit.Fact" becomes "Fact".
            name = name.Split('.').LastOrDefault() ?? name;
            if (name.EndsWith("Attribute", StringComparison.OrdinalIgnoreCase))
            {
                // This removes the nine characters of "Attribute". For example,
                // "TestMethodAttribute" becomes "TestMethod".
                name = name[..^9];
            }

            return TestAttributeNames.Contains(name);
        });
    }

    /// <summary>
    /// Returns null for symbols declared only in referenced assemblies. Only the first source
    /// location is used, so a partial type maps to one of its files.
    /// </summary>
    private static string? TryGetSourcePath(ISymbol? symbol)
    {
        // OriginalDefinition maps a constructed generic or a reduced extension method back to its
        // declaration before its location is read.
        var location = symbol?.OriginalDefinition.Locations.FirstOrDefault(item => item.IsInSource && item.SourceTree is not null);
        return location?.SourceTree is { } tree ? NormalizePath(tree.FilePath) : null;
    }

    /// <summary>
    /// The name-suffix test used for the "dto" kind, the Contract role and the DTO edge reasons.
    /// For example, CreateOrderRequest and OrderResponse both qualify.
    /// </summary>
    private static bool IsDtoLikeType(string typeName)
    {
        if (string.IsNullOrWhiteSpace(typeName))
        {
            return false;
        }

        return typeName.EndsWith("Dto", StringComparison.OrdinalIgnoreCase) ||
               typeName.EndsWith("Request", StringComparison.OrdinalIgnoreCase) ||
               typeName.EndsWith("Response", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Methods, functions and constructors are keyed by their whitespace-collapsed signature, so
    /// overloads stay distinct. Other kinds are keyed by name. Both are prefixed with "Container."
    /// when a container is known.
    /// </summary>
    private static string BuildSymbolId(string kind, string name, string signature, string? containerName)
    {
        // Runs of whitespace, including the CRLF breaks from NormalizeWhitespace, become single
        // spaces. This keeps multi-line signatures on one key.
        var normalized = global::System.Text.RegularExpressions.Regex.Replace(signature.Trim(), "\\s+", " ");
        var containerSegment = string.IsNullOrWhiteSpace(containerName) ? string.Empty : containerName.Trim() + ".";
        return kind.Trim().ToLowerInvariant() switch
        {
            "method" or "function" or "constructor" => containerSegment + normalized,
            _ => containerSegment + name.Trim()
        };
    }

    /// <summary>
    /// Walks up the parents to the nearest enclosing type declaration. Namespaces are passed over,
    /// so a top-level type returns null.
    /// </summary>
    private static string? GetContainingTypeName(SyntaxNode? node)
    {
        while (node is not null)
        {
            if (node is TypeDeclarationSyntax typeDeclaration)
            {
                return typeDeclaration.Identifier.ValueText;
            }

            node = node.Parent;
        }

        return null;
    }

    /// <summary>
    /// Collects every assembly path that the runtime lists in TRUSTED_PLATFORM_ASSEMBLIES, then
    /// adds the core, LINQ and Task assemblies. Keying the dictionary by path avoids duplicates.
    /// </summary>
    private static IReadOnlyList<MetadataReference> ResolveMetadataReferences()
    {
        var references = new Dictionary<string, MetadataReference>(StringComparer.OrdinalIgnoreCase);
        // The list is split on the platform path separator. When the runtime provides no list,
        // only the three explicit assemblies are used.
        if (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") is string trustedAssemblies &&
            !string.IsNullOrWhiteSpace(trustedAssemblies))
        {
            foreach (var assemblyPath in trustedAssemblies.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                AddReference(references, assemblyPath);
            }
        }

        // Location can be empty, for example when assemblies are bundled into a single file.
        // AddReference then skips it.
        AddReference(references, typeof(object).Assembly.Location);
        AddReference(references, typeof(Enumerable).Assembly.Location);
        AddReference(references, typeof(System.Threading.Tasks.Task).Assembly.Location);

        return references.Values.ToArray();
    }

    /// <summary>
    /// Paths that are blank, missing on disk, or already added are skipped, so each file is loaded
    /// at most once.
    /// </summary>
    private static void AddReference(IDictionary<string, MetadataReference> references, string assemblyPath)
    {
        if (string.IsNullOrWhiteSpace(assemblyPath) || !File.Exists(assemblyPath))
        {
            return;
        }

        if (references.ContainsKey(assemblyPath))
        {
            return;
        }

        references[assemblyPath] = MetadataReference.CreateFromFile(assemblyPath);
    }

    /// <summary>
    /// Trims, converts backslashes to forward slashes and strips leading slashes. For example, "
    /// \\src\\Foo.cs" becomes "src/Foo.cs", and null or blank becomes "".
    /// </summary>
    private static string NormalizePath(string? path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().Replace('\\', '/').TrimStart('/');
    }

    /// <summary>
    /// Collapses whitespace runs to single spaces and trims, so reasons that differ only in spacing
    /// share one edge key.
    /// </summary>
    private static string NormalizeReason(string? value)
    {
        var normalized = global::System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, "\\s+", " ").Trim();
        return normalized;
    }

    /// <summary>
    /// Keeps only ASCII letters, digits and underscores, then lower-cases. For example, "Foo.Bar()"
    /// becomes "foobar".
    /// </summary>
    private static string NormalizeToken(string value)
    {
        return global::System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, "[^A-Za-z0-9_]+", string.Empty).ToLowerInvariant();
    }
}
