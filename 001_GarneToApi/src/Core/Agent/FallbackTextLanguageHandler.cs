/*
 * Handles files as plain text: CanHandle accepts every path, and Priority is the largest int
 * value. Each member hands straight off to LanguageHandlerShared, with a null member list replaced
 * by an empty one.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Any other file: only the members the caller already knows, whole-word reference search and a
/// line-range check, with no language structure.
/// </summary>
public sealed class FallbackTextLanguageHandler : ILanguageHandler
{
    public string LanguageId => "text";

    public int Priority => int.MaxValue;

    public bool CanHandle(string normalizedPath, string? fileType) => true;

    public IReadOnlyList<MethodDescriptor> BuildEditRanges(LanguageDocument document, IReadOnlyList<CodeContextMember>? fallbackMembers = null)
        => LanguageHandlerShared.BuildFallbackRanges(document, fallbackMembers ?? Array.Empty<CodeContextMember>());

    public IReadOnlyList<SymbolDescriptor> ExtractSymbols(LanguageDocument document, IReadOnlyList<CodeContextMember>? fallbackMembers = null)
        => LanguageHandlerShared.ExtractFallbackSymbols(fallbackMembers ?? Array.Empty<CodeContextMember>());

    public UsageLanguageSearchResult ResolveReferences(UsageLanguageSearchContext context)
        => LanguageHandlerShared.RegexResolveReferences(context);

    public DependencyLanguageAnalysis AnalyzeDependencies(DependencyLanguageAnalysisContext context)
        => LanguageHandlerShared.RegexDependencyAnalysis(context, (path, _) => LanguageHandlerShared.InferTestRole(path), null, null);

    public SyntaxBoundaryValidationResult ValidateSyntaxBoundaries(string content, int startLine, int endLine)
        => LanguageHandlerShared.BasicBoundaryValidation(content, startLine, endLine, checkBraces: false);
}
