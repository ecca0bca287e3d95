/*
 * Extracts method and symbol descriptors from a path and content, both of which may be null, with
 * a baseLine integer and optional fallback members. The two methods share one parameter list.
 */
using System.Collections.Generic;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IMethodCatalogService
{
    IReadOnlyList<MethodDescriptor> ExtractMethods(
        string? targetPath,
        string? content,
        int baseLine,
        IReadOnlyList<CodeContextMember>? fallbackMembers = null);

    IReadOnlyList<SymbolDescriptor> ExtractSymbols(
        string? targetPath,
        string? content,
        int baseLine,
        IReadOnlyList<CodeContextMember>? fallbackMembers = null);
}
