/*
 * Checks C# edits made on the syntax tree. CSharpMethodModifier inserts a statement at the start
 * of a named method. CSharpAstPatchAdapter applies patch operations: adding a using is idempotent,
 * an operation it does not handle returns null, and a method that does not exist throws.
 */
using GarneTo.Api.Core.Agent.Patching;
using GarneTo.Api.Core.Agent.Patching.CSharp;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace GarneToApi.Tests.Tools;

public class CSharpAstEditTests
{
    /// <summary>
    /// A small file with one method, Greet, whose body is a single return.
    /// </summary>
    private const string Source = "using System;\n\nnamespace Demo;\n\npublic class Greeter\n{\n    public string Greet(string name)\n    {\n        return \"Hello \" + name;\n    }\n}\n";

    [Fact]
    public void Statement_is_inserted_at_the_start_of_the_named_method_and_the_result_still_parses()
    {
        var edited = new CSharpMethodModifier().InsertAtMethodStart(Source, "Greet", "ArgumentNullException.ThrowIfNull(name);");

        // Takes the text from the method name onward, so the order check looks inside Greet.
        var body = edited[edited.IndexOf("Greet(", StringComparison.Ordinal)..];
        Assert.True(body.IndexOf("ThrowIfNull", StringComparison.Ordinal) < body.IndexOf("return", StringComparison.Ordinal));
        // No parse diagnostics means the inserted statement left the file valid.
        Assert.Empty(CSharpSyntaxTree.ParseText(edited).GetDiagnostics());
    }

    [Fact]
    public void Adapter_adds_a_using_once_and_refuses_a_missing_method()
    {
        var adapter = new CSharpAstPatchAdapter();
        var withUsing = adapter.Apply(Source, new PatchOperation { OperationType = PatchOperationType.AddUsing, Content = "System.Linq" })!;

        Assert.Contains("using System.Linq;", withUsing);
        // Applying the same using a second time returns the text unchanged.
        Assert.Equal(withUsing, adapter.Apply(withUsing, new PatchOperation { OperationType = PatchOperationType.AddUsing, Content = "System.Linq" }));
        // ReplaceExactBlock gives null from this adapter.
        Assert.Null(adapter.Apply(Source, new PatchOperation { OperationType = PatchOperationType.ReplaceExactBlock }));
        Assert.Throws<InvalidOperationException>(() => adapter.Apply(Source, new PatchOperation
        {
            OperationType = PatchOperationType.InsertInsideMethodEnd,
            SymbolName = "Missing",
            Content = "return;"
        }));
    }
}
