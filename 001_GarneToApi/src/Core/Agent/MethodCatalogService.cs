/*
 * Extracts method edit ranges or symbols from one file's content by normalizing its path,
 * inferring the file type from the path alone, and delegating to whichever language handler the
 * registry resolves.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class MethodCatalogService : IMethodCatalogService
{
    private readonly ILanguageHandlerRegistry _languageHandlerRegistry;

    /// <summary>
    /// The default setup registers C#, TypeScript/JavaScript, Python and a fallback text handler,
    /// in that order.
    /// </summary>
    public MethodCatalogService()
        : this(new LanguageHandlerRegistry(
        [
            new CSharpLanguageHandler(),
            new TypeScriptJavaScriptLanguageHandler(),
            new PythonLanguageHandler(),
            new FallbackTextLanguageHandler()]))
    {
    }

    public MethodCatalogService(ILanguageHandlerRegistry languageHandlerRegistry)
    {
        _languageHandlerRegistry = languageHandlerRegistry;
    }

    /// <summary>
    /// baseLine and fallbackMembers are passed to the handler unchanged, which builds the edit
    /// ranges.
    /// </summary>
    public IReadOnlyList<MethodDescriptor> ExtractMethods(
        string? targetPath,
        string? content,
        int baseLine,
        IReadOnlyList<GarneTo.Api.Contracts.Models.CodeContextMember>? fallbackMembers = null)
    {
        var normalizedPath = LanguageHandlerRegistry.NormalizePath(targetPath);
        // The declared file type is passed as null, so the type comes only from the normalized
        // path.
        var fileType = LanguageHandlerRegistry.NormalizeFileType(null, normalizedPath);
        var handler = _languageHandlerRegistry.Resolve(normalizedPath, fileType);
        return handler.BuildEditRanges(new LanguageDocument(normalizedPath, fileType, content, baseLine), fallbackMembers);
    }

    /// <summary>
    /// Follows the same path-and-handler steps as ExtractMethods and differs only in calling
    /// ExtractSymbols on the handler.
    /// </summary>
    public IReadOnlyList<SymbolDescriptor> ExtractSymbols(
        string? targetPath,
        string? content,
        int baseLine,
        IReadOnlyList<GarneTo.Api.Contracts.Models.CodeContextMember>? fallbackMembers = null)
    {
        var normalizedPath = LanguageHandlerRegistry.NormalizePath(targetPath);
        var fileType = LanguageHandlerRegistry.NormalizeFileType(null, normalizedPath);
        var handler = _languageHandlerRegistry.Resolve(normalizedPath, fileType);
        return handler.ExtractSymbols(new LanguageDocument(normalizedPath, fileType, content, baseLine), fallbackMembers);
    }
}
