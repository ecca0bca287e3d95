/*
 * Finds the first class or method declaration with an exact, case-sensitive name in C# source,
 * returning its Roslyn node or null when there is none. Each call parses the source anew, and null
 * source is treated as empty text.
 */
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Linq;

namespace GarneTo.Api.Core.Agent.Patching.CSharp;

public sealed class CSharpSymbolLocator
{
    public ClassDeclarationSyntax? FindClass(string sourceCode, string className)
    {
        var root = ParseRoot(sourceCode);
        return root.DescendantNodes()
            .OfType<ClassDeclarationSyntax>()
            .FirstOrDefault(c => string.Equals(c.Identifier.Text, className, StringComparison.Ordinal));
    }

    /// <summary>
    /// Matches by name alone, so among overloads the first one in document order is returned. Local
    /// functions have their own syntax kind and are never matched.
    /// </summary>
    public MethodDeclarationSyntax? FindMethod(string sourceCode, string methodName)
    {
        var root = ParseRoot(sourceCode);
        return root.DescendantNodes()
            .OfType<MethodDeclarationSyntax>()
            .FirstOrDefault(m => string.Equals(m.Identifier.Text, methodName, StringComparison.Ordinal));
    }

    private static CompilationUnitSyntax ParseRoot(string sourceCode)
    {
        return CSharpSyntaxTree.ParseText(sourceCode ?? string.Empty).GetCompilationUnitRoot();
    }
}
