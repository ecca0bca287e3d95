/*
 * Defines per-language handlers and a registry that returns one handler for a path and an optional
 * file type. Each handler reports an id and an integer priority and answers CanHandle for a
 * normalized path. A handler also extracts symbols and edit ranges from a LanguageDocument, with
 * optional fallback members, and resolves references and dependencies through context objects. It
 * checks syntax boundaries over raw content between a start line and an end line.
 */
using System.Collections.Generic;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface ILanguageHandler
{
    string LanguageId { get; }

    int Priority { get; }

    bool CanHandle(string normalizedPath, string? fileType);

    IReadOnlyList<SymbolDescriptor> ExtractSymbols(
        LanguageDocument document,
        IReadOnlyList<CodeContextMember>? fallbackMembers = null);

    IReadOnlyList<MethodDescriptor> BuildEditRanges(
        LanguageDocument document,
        IReadOnlyList<CodeContextMember>? fallbackMembers = null);

    UsageLanguageSearchResult ResolveReferences(
        UsageLanguageSearchContext context);

    DependencyLanguageAnalysis AnalyzeDependencies(
        DependencyLanguageAnalysisContext context);

    SyntaxBoundaryValidationResult ValidateSyntaxBoundaries(
        string content,
        int startLine,
        int endLine);
}

public interface ILanguageHandlerRegistry
{
    ILanguageHandler Resolve(string path, string? fileType = null);

    IReadOnlyList<ILanguageHandler> GetAll();
}
