using System.Text.RegularExpressions;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// TypeScript and JavaScript by text pattern: functions, arrow functions, class members and types,
/// each block ending at its matching brace.
/// </summary>
public sealed class TypeScriptJavaScriptLanguageHandler : ILanguageHandler
{
    private static readonly HashSet<string> FileTypes = new(StringComparer.OrdinalIgnoreCase) { "ts", "tsx", "js", "jsx", "mjs", "cjs", "mts", "cts" };
    /// <summary>
    /// Control-flow words that the indented class-member form of FunctionPattern would otherwise
    /// take for method names, e.g. "  if (x) {".
    /// </summary>
    private static readonly HashSet<string> Keywords = new(StringComparer.Ordinal) { "if", "for", "while", "switch", "catch", "return", "function", "with" };
    private const RegexOptions Options = RegexOptions.Multiline | RegexOptions.CultureInvariant;
    private static readonly Regex TypePattern = new(
        @"^[ \t]*(?:export\s+)?(?:default\s+)?(?:declare\s+)?(?:abstract\s+)?(?<kind>class|interface|enum)\s+(?<name>[A-Za-z_$][\w$]*)", Options);
    /// <summary>
    /// Three alternatives: function declarations, const/let/var arrow functions, and class members.
    /// Each captures name and params, and an arrow's params may be one bare identifier, as in "x
    /// =&gt; x". The member form needs leading whitespace and a following '{'.
    /// </summary>
    private static readonly Regex FunctionPattern = new(
        @"^[ \t]*(?:export\s+)?(?:default\s+)?(?:async\s+)?function\s*\*?\s*(?<name>[A-Za-z_$][\w$]*)\s*(?:<[^>\n]*>)?\s*(?<params>\([^)]*\))"
        + @"|^[ \t]*(?:export\s+)?(?:const|let|var)\s+(?<name>[A-Za-z_$][\w$]*)\s*(?::[^=\n]+)?=\s*(?:async\s+)?(?<params>\([^)]*\)|[A-Za-z_$][\w$]*)\s*(?::[^=\n]+)?=>"
        + @"|^[ \t]+(?:(?:public|private|protected|static|async|readonly|override|abstract|get|set)\s+)*(?<name>[A-Za-z_$][\w$]*)\s*(?:<[^>\n]*>)?\s*(?<params>\([^)]*\))\s*(?::\s*[^{;\n]+)?\s*\{", Options);
    private static readonly Regex ImportPattern = new(
        @"\bfrom\s+['""](?<path>[^'""]+)['""]|\bimport\s+['""](?<path2>[^'""]+)['""]|\brequire\(\s*['""](?<path3>[^'""]+)['""]\s*\)", RegexOptions.CultureInvariant);
    /// <summary>
    /// extends takes one dotted name; implements takes a comma-separated list, matched lazily up to
    /// the opening brace.
    /// </summary>
    private static readonly Regex InheritancePattern = new(
        @"\bclass\s+[A-Za-z_$][\w$]*\s*(?:<[^>\n]*>)?\s*(?:extends\s+(?<base>[A-Za-z_$][\w$.]*))?\s*(?:implements\s+(?<impl>[A-Za-z_$][\w$.,\s]*?))?\s*\{", RegexOptions.CultureInvariant);

    public string LanguageId => "typescript";

    public int Priority => 20;

    /// <summary>
    /// fileType is checked first, then the path's extension without its dot, e.g. "src/a.test.tsx"
    /// gives "tsx".
    /// </summary>
    public bool CanHandle(string normalizedPath, string? fileType)
        => FileTypes.Contains(fileType ?? string.Empty)
           || FileTypes.Contains(Path.GetExtension(normalizedPath).TrimStart('.'));

    public IReadOnlyList<MethodDescriptor> BuildEditRanges(LanguageDocument document, IReadOnlyList<CodeContextMember>? fallbackMembers = null)
    {
        var methods = FindMethods(document.Content ?? string.Empty, document.BaseLine);
        // With no function found, the ranges come from the members the caller passed in.
        return methods.Count > 0
            ? methods
            : LanguageHandlerShared.BuildFallbackRanges(document, fallbackMembers ?? Array.Empty<CodeContextMember>());
    }

    public IReadOnlyList<SymbolDescriptor> ExtractSymbols(LanguageDocument document, IReadOnlyList<CodeContextMember>? fallbackMembers = null)
    {
        var content = document.Content ?? string.Empty;
        // Types and functions are merged and ordered by start line; the index is the position in
        // that order and the id is kind:name:startLine, e.g. "class:Foo:12".
        var symbols = FindTypes(content, document.BaseLine)
            .Select(type => (type.Kind, type.Name, Signature: type.Name, Container: (string?)null, Parameters: (int?)null, type.StartLine, type.EndLine))
            .Concat(FindMethods(content, document.BaseLine)
                .Select(method => (method.Kind, method.Name, method.Signature, Container: (string?)method.ContainerName, Parameters: (int?)method.ParameterCount, method.StartLine, method.EndLine)))
            .OrderBy(symbol => symbol.StartLine)
            .Select((symbol, index) => new SymbolDescriptor(
                $"{symbol.Kind}:{symbol.Name}:{symbol.StartLine}", symbol.Name, symbol.Kind, symbol.Signature,
                symbol.Container, symbol.Parameters, symbol.StartLine, symbol.EndLine, index))
            .ToArray();
        return symbols.Length > 0
            ? symbols
            : LanguageHandlerShared.ExtractFallbackSymbols(fallbackMembers ?? Array.Empty<CodeContextMember>());
    }

    public UsageLanguageSearchResult ResolveReferences(UsageLanguageSearchContext context)
        => LanguageHandlerShared.RegexResolveReferences(context);

    public DependencyLanguageAnalysis AnalyzeDependencies(DependencyLanguageAnalysisContext context)
        => LanguageHandlerShared.RegexDependencyAnalysis(context, (path, _) => LanguageHandlerShared.InferTestRole(path), ImportPattern, InheritancePattern);

    public SyntaxBoundaryValidationResult ValidateSyntaxBoundaries(string content, int startLine, int endLine)
        => LanguageHandlerShared.BasicBoundaryValidation(content, startLine, endLine, checkBraces: true);

    /// <summary>
    /// Each type ends where the block after its header closes; lines count from baseLine.
    /// </summary>
    private static List<(string Kind, string Name, int StartLine, int EndLine)> FindTypes(string content, int baseLine)
        => TypePattern.Matches(content)
            .Select(match => (match.Groups["kind"].Value, match.Groups["name"].Value,
                LanguageHandlerShared.ToLine(content, match.Index, baseLine),
                LanguageHandlerShared.InferBlockEndLine(content, match.Index + match.Length, baseLine)))
            .ToList();

    private static IReadOnlyList<MethodDescriptor> FindMethods(string content, int baseLine)
    {
        // Only classes can contain methods; interfaces and enums never become a container.
        var classes = FindTypes(content, baseLine).Where(type => type.Kind == "class").ToList();
        return FunctionPattern.Matches(content)
            .Where(match => !Keywords.Contains(match.Groups["name"].Value))
            .Select((match, index) =>
            {
                var name = match.Groups["name"].Value;
                var startLine = LanguageHandlerShared.ToLine(content, match.Index, baseLine);
                // An arrow function without a braced body ends on its own line.
                var rest = content[(match.Index + match.Length)..].TrimStart();
                // The member form always ends in '{'; a declaration or arrow is braced only when
                // '{' follows the match after whitespace.
                var endLine = match.Value.TrimEnd().EndsWith('{') || rest.StartsWith('{')
                    ? LanguageHandlerShared.InferBlockEndLine(content, match.Index + match.Length - 1, baseLine)
                    : startLine;
                // Classes are in source order, so the last enclosing one is the innermost; a class
                // starting on the method's own line does not count.
                var container = classes.LastOrDefault(type => type.StartLine < startLine && type.EndLine >= endLine);
                // With no enclosing class the tuple is default, so its Name is null.
                var kind = name == "constructor" ? "constructor" : container.Name is null ? "function" : "method";
                var signature = match.Value.Trim().TrimEnd('{').Trim();
                return new MethodDescriptor(name, kind, signature, container.Name!, null!,
                    LanguageHandlerShared.ParseParameterCount(match.Groups["params"].Value), startLine, endLine, index,
                    string.Join('\n', content.Split('\n').Skip(startLine - baseLine).Take(endLine - startLine + 1)));
            })
            .ToArray();
    }
}
