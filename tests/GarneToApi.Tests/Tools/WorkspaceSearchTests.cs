/*
 * Builds the workspace index, the C# symbol graph and the keyword search over a temporary tree and
 * checks what each finds. It then exercises SymbolReferenceFinder on TypeScript files. The
 * indexer's output feeds the scanner, and both feed the search index, so the three must be built
 * in that order.
 */
using GarneTo.Api.Core.Agent.Patching.Planning;
using GarneTo.Api.Core.Agent.Workspace;
using GarneTo.Api.Core.Agent.Workspace.Search;
using GarneTo.Api.Core.Agent.Workspace.Symbols;
using Xunit;

namespace GarneToApi.Tests.Tools;

public class WorkspaceSearchTests
{
    [Fact]
    public void Indexed_workspace_finds_a_symbol_and_ranks_its_file_first_in_search()
    {
        // node_modules holds a file with the same name, OrderService.cs. If the folder were
        // indexed, lookups and search could point there instead.
        using var workspace = new TempWorkspace(
            ("src/Orders/OrderService.cs", "namespace Shop.Orders;\npublic class OrderService\n{\n    public decimal ApplyDiscount(decimal total) => total * 0.9m;\n}\n"),
            ("src/Billing/InvoiceWriter.cs", "namespace Shop.Billing;\npublic class InvoiceWriter\n{\n    public string Write() => \"invoice\";\n}\n"),
            ("node_modules/lib/OrderService.cs", "public class Ignored {}"));

        var index = new WorkspaceIndexer().Build(workspace.Root);
        var graph = new CSharpSymbolScanner().Scan(index);
        var search = new KeywordCodeSearchIndex();
        search.Build(index.WorkspaceRoot, index.SourceFiles, graph);

        Assert.DoesNotContain(index.SourceFiles, path => path.StartsWith("node_modules/", StringComparison.Ordinal));
        var type = graph.FindType("OrderService");
        Assert.NotNull(type);
        // Backslashes are turned into slashes so the comparison holds on Windows separators as
        // well.
        Assert.Equal("src/Orders/OrderService.cs", type!.FilePath.Replace('\\', '/'));
        Assert.NotNull(graph.FindMethod("OrderService", "ApplyDiscount"));
        // The query shares words only with ApplyDiscount and OrderService in that file, and that
        // file is expected to rank first.
        Assert.Equal("src/Orders/OrderService.cs", search.Search("apply discount to order").First().FilePath.Replace('\\', '/'));
    }

    [Fact]
    public void Reference_finder_skips_the_declaring_file_and_tells_imports_from_usages()
    {
        using var workspace = new TempWorkspace(
            ("src/Banner.tsx", "export function Banner() { return <div/>; }\n"),
            ("src/Page.tsx", "import { Banner, Footer } from './Banner';\nexport const Page = () => <main><Banner title=\"x\" /></main>;\n"),
            ("src/Other.ts", "const BannerText = 'no whole-word match';\n"));

        // The third argument is the declaring file, which is left out of the results.
        var references = SymbolReferenceFinder.Find(workspace.Root, "Banner", "src/Banner.tsx");

        // Other.ts only contains "BannerText", which is not a whole-word match, so every reference
        // is expected to come from Page.tsx.
        Assert.All(references, reference => Assert.Equal("src/Page.tsx", reference.RelativePath));
        // The import line comes first and the JSX usage line second, and the checks below index
        // into them in that order.
        Assert.Equal(new[] { SymbolReferenceFinder.ReferenceKind.Import, SymbolReferenceFinder.ReferenceKind.Usage }, references.Select(r => r.Kind));
        // Banner is removed from the named imports, and the other import, Footer, stays.
        Assert.Equal("import { Footer } from './Banner';", SymbolReferenceFinder.RewriteImportWithoutSymbol(references[0].Text, "Banner"));
        // Null signals that nothing is left once the symbol is removed, because Banner was the
        // only named import.
        Assert.Null(SymbolReferenceFinder.RewriteImportWithoutSymbol("import { Banner } from './Banner';", "Banner"));
        // Only the self-closing element text is returned, not the surrounding main element.
        Assert.Equal(new[] { "<Banner title=\"x\" />" }, SymbolReferenceFinder.FindRemovableJsxElements(references[1].Text, "Banner"));
    }
}
