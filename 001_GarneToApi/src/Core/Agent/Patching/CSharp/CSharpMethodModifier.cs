/*
 * Edits C# source text around a named method or class and returns the edited text.
 * InsertAtMethodStart and ReplaceMethodBody go through UpdateMethod, and AddMethodToClass works
 * the same way: each parses the whole source with Roslyn, rebuilds one node and prints the tree
 * with ToFullString so untouched trivia is kept. InsertAtMethodEnd splices text at the closing
 * brace's offset instead, copying indentation and the file's newline style. Names match ordinally
 * and the first declaration in document order wins, so among overloads or same-named methods in
 * several classes only the first is changed. A missing target throws InvalidOperationException.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Linq;

namespace GarneTo.Api.Core.Agent.Patching.CSharp;

public sealed class CSharpMethodModifier
{
    public string InsertAtMethodStart(
        string sourceCode,
        string methodName,
        string statementCode)
    {
        return UpdateMethod(
            sourceCode,
            methodName,
            method =>
            {
                // Unlike NormalizeStatement, this path appends a missing semicolon without
                // trimming the statement first.
                var statement = SyntaxFactory.ParseStatement(statementCode.EndsWith(';') ? statementCode : statementCode + ";");
                var body = method.Body;
                // A method without a block body, such as an expression-bodied one, gets a new
                // block holding only this statement. The old expression body and semicolon are
                // then cleared.
                if (body is null)
                {
                    body = SyntaxFactory.Block();
                }

                // The new statement copies the first statement's leading trivia, which is normally
                // its indentation. In an empty body it takes the close brace's leading trivia
                // instead.
                var leading = body.Statements.Count > 0
                    ? body.Statements[0].GetLeadingTrivia()
                    : body.CloseBraceToken.LeadingTrivia;

                var statementWithTrivia = statement.WithLeadingTrivia(leading);

                return method.WithBody(
                    body.WithStatements(body.Statements.Insert(0, statementWithTrivia)))
                    .WithExpressionBody(null)
                    .WithSemicolonToken(default);
            });
    }

    /// <summary>
    /// Works on raw text rather than the tree and throws when the method has no block body.
    /// </summary>
    public string InsertAtMethodEnd(
        string sourceCode,
        string methodName,
        string statementCode)
    {
        var root = CSharpSyntaxTree.ParseText(sourceCode ?? string.Empty).GetCompilationUnitRoot();
        var method = root.DescendantNodes()
            .OfType<MethodDeclarationSyntax>()
            .FirstOrDefault(m => string.Equals(m.Identifier.Text, methodName, StringComparison.Ordinal))
            ?? throw new InvalidOperationException($"Method '{methodName}' was not found.");

        var body = method.Body ?? throw new InvalidOperationException($"Method '{methodName}' has no body.");

        var statement = NormalizeStatement(statementCode);
        // SpanStart skips leading trivia, so the offset points at the brace character itself,
        // after any indentation on its line.
        var insertPosition = body.CloseBraceToken.SpanStart;
        var newLine = DetectNewLine(sourceCode);
        var closeBraceIndent = GetLineIndent(sourceCode, insertPosition);
        var statementIndent = InferStatementIndent(sourceCode, body, closeBraceIndent);

        // The inserted text is the inferred indent, the statement and one newline, placed right at
        // that offset.
        var insertion = statementIndent + statement + newLine;
        return (sourceCode ?? string.Empty).Insert(insertPosition, insertion);
    }

    public string ReplaceMethodBody(
        string sourceCode,
        string methodName,
        string bodyCode)
    {
        return UpdateMethod(
            sourceCode,
            methodName,
            method =>
            {
                // Wrapping the code in braces lets the whole text parse as one block; if the parse
                // does not produce a block, the method gets an empty body.
                var parsed = SyntaxFactory.ParseStatement("{" + bodyCode + "}") as BlockSyntax
                    ?? SyntaxFactory.Block();

                return method.WithBody(parsed)
                    .WithExpressionBody(null)
                    .WithSemicolonToken(default);
            });
    }

    /// <summary>
    /// Appends the parsed method as the last member of the first class with that name.
    /// </summary>
    public string AddMethodToClass(
        string sourceCode,
        string className,
        string methodCode)
    {
        var root = CSharpSyntaxTree.ParseText(sourceCode ?? string.Empty).GetCompilationUnitRoot();

        var targetClass = root.DescendantNodes()
            .OfType<ClassDeclarationSyntax>()
            .FirstOrDefault(c => string.Equals(c.Identifier.Text, className, StringComparison.Ordinal))
            ?? throw new InvalidOperationException($"Class '{className}' was not found.");

        // The cast rejects both a failed parse and a member that is not a method, such as a
        // property.
        var method = SyntaxFactory.ParseMemberDeclaration(methodCode) as MethodDeclarationSyntax
            ?? throw new InvalidOperationException("Method code could not be parsed.");

        var updatedClass = targetClass.AddMembers(method);

        var updatedRoot = root.ReplaceNode(targetClass, updatedClass);

        return updatedRoot.ToFullString();
    }

    /// <summary>
    /// Trims the statement and adds a semicolon if it lacks one, so "  Log()  " becomes "Log();"
    /// and null becomes ";".
    /// </summary>
    private static string NormalizeStatement(string statementCode)
    {
        var normalized = (statementCode ?? string.Empty).Trim();
        return normalized.EndsWith(';') ? normalized : normalized + ";";
    }

    /// <summary>
    /// One CRLF anywhere makes the whole result use CRLF; otherwise it uses LF.
    /// </summary>
    private static string DetectNewLine(string sourceCode)
    {
        return (sourceCode ?? string.Empty).Contains("\r\n", StringComparison.Ordinal)
            ? "\r\n"
            : "\n";
    }

    /// <summary>
    /// Searches backward from position - 1 for a '\n', then collects spaces and tabs from the start
    /// of that line up to position. For "x\n\t  }" at position 5, the line starts at index 2 and
    /// the indent is "\t  ". Out-of-range positions give no indent.
    /// </summary>
    private static string GetLineIndent(string sourceCode, int position)
    {
        var source = sourceCode ?? string.Empty;
        if (position < 0 || position > source.Length)
        {
            return string.Empty;
        }

        var lineStart = source.LastIndexOf('\n', Math.Max(0, position - 1));
        lineStart = lineStart < 0 ? 0 : lineStart + 1;

        var indent = new System.Text.StringBuilder();
        for (var i = lineStart; i < source.Length && i < position; i++)
        {
            var ch = source[i];
            if (ch != ' ' && ch != '\t')
            {
                break;
            }

            indent.Append(ch);
        }

        return indent.ToString();
    }

    /// <summary>
    /// Uses the leading whitespace of the last statement's line. When the body is empty or that
    /// line has no indent, it falls back to the brace's indent plus four spaces.
    /// </summary>
    private static string InferStatementIndent(string sourceCode, BlockSyntax body, string closeBraceIndent)
    {
        var source = sourceCode ?? string.Empty;
        var lastStatement = body.Statements.LastOrDefault();
        if (lastStatement is not null)
        {
            var indent = GetLineIndent(source, lastStatement.SpanStart);
            if (!string.IsNullOrEmpty(indent))
            {
                return indent;
            }
        }

        return closeBraceIndent + "    ";
    }

    /// <summary>
    /// ReplaceNode returns a new root and leaves the parsed tree untouched, so the updater only has
    /// to return the changed method node.
    /// </summary>
    private static string UpdateMethod(
        string sourceCode,
        string methodName,
        Func<MethodDeclarationSyntax, MethodDeclarationSyntax> updater)
    {
        var root = CSharpSyntaxTree.ParseText(sourceCode ?? string.Empty).GetCompilationUnitRoot();

        var target = root.DescendantNodes()
            .OfType<MethodDeclarationSyntax>()
            .FirstOrDefault(m => string.Equals(m.Identifier.Text, methodName, StringComparison.Ordinal))
            ?? throw new InvalidOperationException($"Method '{methodName}' was not found.");

        var modified = updater(target);
        var updatedRoot = root.ReplaceNode(target, modified);

        return updatedRoot.ToFullString();
    }
}
