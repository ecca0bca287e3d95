/*
 * Python definitions are found with regular expressions and turned into edit ranges, symbols and
 * dependency hints. FindDefinitions is the one scan that both BuildEditRanges and ExtractSymbols
 * use. For each def or class match it works out the absolute start line, the block's end line, the
 * nearest enclosing class and the block's text. When the scan finds nothing, both methods fall
 * back to the caller's members through LanguageHandlerShared. Reference search, dependency
 * analysis and boundary checks go to the same shared helpers.
 */
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Python by text pattern: functions, methods and classes, each block running while the lines
/// below it are indented deeper.
/// </summary>
public sealed class PythonLanguageHandler : ILanguageHandler
{
    private const RegexOptions Options = RegexOptions.Multiline | RegexOptions.CultureInvariant;
    /// <summary>
    /// Matches a def or class header at any indent, with an optional async prefix. The params group
    /// runs from the opening parenthesis to the first closing one, so "def add(self, a, b)"
    /// captures "(self, a, b)".
    /// </summary>
    private static readonly Regex DefinitionPattern = new(
        @"^(?<indent>[ \t]*)(?:async\s+)?(?<kind>def|class)\s+(?<name>[A-Za-z_]\w*)\s*(?<params>\([^)]*\))?", Options);
    /// <summary>
    /// Has two alternatives: "from pkg.mod import a, b" fills the from and name groups, while
    /// "import os, sys.path" fills the path group.
    /// </summary>
    private static readonly Regex ImportPattern = new(
        @"^[ \t]*from\s+(?<from>[\w.]+)\s+import\s+(?<name>[\w, \t]+)|^[ \t]*import\s+(?<path>[\w., \t]+)", Options);
    /// <summary>
    /// For "class Dog(Animal, Mixin):" the base group captures Animal and impl captures the rest,
    /// "Mixin". A class header without parenthesized bases does not match.
    /// </summary>
    private static readonly Regex InheritancePattern = new(
        @"^[ \t]*class\s+\w+\s*\(\s*(?<base>[\w.]+)\s*(?:,\s*(?<impl>[^)]*))?\)", Options);

    public string LanguageId => "python";

    public int Priority => 30;

    /// <summary>
    /// A file counts as Python when its declared type is py or its path ends in .py, both compared
    /// without case, so "PY" and "Main.Py" match.
    /// </summary>
    public bool CanHandle(string normalizedPath, string? fileType)
        => string.Equals(fileType, "py", StringComparison.OrdinalIgnoreCase)
           || normalizedPath.EndsWith(".py", StringComparison.OrdinalIgnoreCase);

    public IReadOnlyList<MethodDescriptor> BuildEditRanges(LanguageDocument document, IReadOnlyList<CodeContextMember>? fallbackMembers = null)
    {
        // Classes are dropped here, so only def blocks become editable ranges, and each is indexed
        // by its position among the defs.
        var methods = FindDefinitions(document.Content ?? string.Empty, document.BaseLine)
            .Where(definition => definition.Kind != "class")
            .Select((definition, index) => new MethodDescriptor(definition.Name, definition.Kind, definition.Signature,
                definition.Container!, null!, LanguageHandlerShared.ParseParameterCount(definition.Signature),
                definition.StartLine, definition.EndLine, index, definition.Body))
            .ToArray();
        // If no def is found, the ranges come from the caller's members, or from an empty list
        // when none were passed.
        return methods.Length > 0
            ? methods
            : LanguageHandlerShared.BuildFallbackRanges(document, fallbackMembers ?? Array.Empty<CodeContextMember>());
    }

    public IReadOnlyList<SymbolDescriptor> ExtractSymbols(LanguageDocument document, IReadOnlyList<CodeContextMember>? fallbackMembers = null)
    {
        // Classes stay in the symbol list. An id such as "method:bar:12" joins kind, name and
        // start line, so two defs with the same name on different lines stay apart. Classes get no
        // parameter count.
        var symbols = FindDefinitions(document.Content ?? string.Empty, document.BaseLine)
            .Select((definition, index) => new SymbolDescriptor($"{definition.Kind}:{definition.Name}:{definition.StartLine}",
                definition.Name, definition.Kind, definition.Signature, definition.Container,
                definition.Kind == "class" ? null : LanguageHandlerShared.ParseParameterCount(definition.Signature),
                definition.StartLine, definition.EndLine, index))
            .ToArray();
        return symbols.Length > 0
            ? symbols
            : LanguageHandlerShared.ExtractFallbackSymbols(fallbackMembers ?? Array.Empty<CodeContextMember>());
    }

    public UsageLanguageSearchResult ResolveReferences(UsageLanguageSearchContext context)
        => LanguageHandlerShared.RegexResolveReferences(context);

    public DependencyLanguageAnalysis AnalyzeDependencies(DependencyLanguageAnalysisContext context)
        => LanguageHandlerShared.RegexDependencyAnalysis(context, (path, _) => LanguageHandlerShared.InferTestRole(path), ImportPattern, InheritancePattern);

    /// <summary>
    /// Braces are not checked, because Python blocks are set by indentation.
    /// </summary>
    public SyntaxBoundaryValidationResult ValidateSyntaxBoundaries(string content, int startLine, int endLine)
        => LanguageHandlerShared.BasicBoundaryValidation(content, startLine, endLine, checkBraces: false);

    private static List<(string Kind, string Name, string Signature, string? Container, int StartLine, int EndLine, string Body)> FindDefinitions(string content, int baseLine)
    {
        // CRLF is folded to LF before splitting; these lines are used only to slice each block's
        // body.
        var lines = content.Replace("\r\n", "\n").Split('\n');
        var definitions = new List<(string Kind, string Name, string Signature, string? Container, int StartLine, int EndLine, string Body)>();
        // Matches arrive in text order, so every class above a def is already in the list when
        // that def's container is looked up.
        foreach (Match match in DefinitionPattern.Matches(content))
        {
            // Start and end lines are absolute, offset by baseLine.
            var startLine = LanguageHandlerShared.ToLine(content, match.Index, baseLine);
            var endLine = LanguageHandlerShared.InferPythonBlockEndLine(content, startLine, baseLine);
            var name = match.Groups["name"].Value;
            // The enclosing class is the nearest class above whose block still covers this line.
            var container = definitions.LastOrDefault(other => other.Kind == "class" && other.StartLine < startLine && other.EndLine >= endLine).Name;
            // __init__ is a constructor wherever it sits. Any other def is a method when a
            // container was found and a function otherwise.
            var kind = match.Groups["kind"].Value == "class" ? "class"
                : name == "__init__" ? "constructor"
                : container is null ? "function" : "method";
            var body = string.Join('\n', lines.Skip(startLine - baseLine).Take(endLine - startLine + 1));
            // The signature is the matched header text, trimmed, such as "def bar(self, x)".
            definitions.Add((kind, name, match.Value.Trim(), container, startLine, endLine, body));
        }

        return definitions;
    }
}
