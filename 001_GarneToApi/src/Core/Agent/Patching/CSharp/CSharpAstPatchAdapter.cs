namespace GarneTo.Api.Core.Agent.Patching.CSharp;

/// <summary>
/// Applies the symbol-level patch operations (using directives, method bodies, new methods) to C#
/// source through the syntax-tree helpers. Null means the operation is not a C# AST operation.
/// </summary>
public sealed class CSharpAstPatchAdapter
{
    private readonly CSharpMethodModifier _methodModifier = new();
    private readonly CSharpUsingInserter _usingInserter = new();

    public string? Apply(string sourceCode, PatchOperation operation)
    {
        var symbol = operation.SymbolName ?? string.Empty;
        return operation.OperationType switch
        {
            PatchOperationType.AddUsing => _usingInserter.AddUsing(sourceCode, operation.Content),
            PatchOperationType.InsertInsideMethodStart => _methodModifier.InsertAtMethodStart(sourceCode, symbol, operation.Content),
            PatchOperationType.InsertInsideMethodEnd => _methodModifier.InsertAtMethodEnd(sourceCode, symbol, operation.Content),
            PatchOperationType.ReplaceMethod => _methodModifier.ReplaceMethodBody(sourceCode, symbol, operation.Content),
            PatchOperationType.AddMethodToClass => _methodModifier.AddMethodToClass(sourceCode, symbol, operation.Content),
            _ => null
        };
    }
}
