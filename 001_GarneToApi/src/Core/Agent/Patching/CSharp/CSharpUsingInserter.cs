/*
 * Adds a top-level using directive for a namespace unless the compilation unit already has one
 * whose name text matches, and returns the resulting source text.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Linq;

namespace GarneTo.Api.Core.Agent.Patching.CSharp;

public sealed class CSharpUsingInserter
{
    public string AddUsing(
        string sourceCode,
        string namespaceName)
    {
        var root = CSharpSyntaxTree.ParseText(sourceCode ?? string.Empty).GetCompilationUnitRoot();

        // Only usings at the compilation-unit level are checked, so a matching directive inside a
        // namespace block does not count.
        var exists = root.Usings.Any(u => string.Equals(u.Name?.ToString(), namespaceName, StringComparison.Ordinal));
        if (exists)
        {
            // Roslyn trees round-trip their full text, so an existing match returns the input
            // unchanged; null input returns an empty string.
            return root.ToFullString();
        }

        // A factory-made directive carries no trivia; without normalizing it would print as
        // "usingX;" glued to the next line.
        var newLine = (sourceCode ?? string.Empty).Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var usingDirective = SyntaxFactory.UsingDirective(SyntaxFactory.ParseName(namespaceName))
            .NormalizeWhitespace()
            .WithTrailingTrivia(SyntaxFactory.EndOfLine(newLine));
        // AddUsings places the new directive after any existing top-level usings.
        var updatedRoot = root.AddUsings(usingDirective);

        return updatedRoot.ToFullString();
    }
}
