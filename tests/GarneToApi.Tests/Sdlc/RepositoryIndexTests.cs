/*
 * Builds a tiny TypeScript tree in a temp folder, indexes it with no cache, and checks the files,
 * symbols and import edges found. It then expects file discovery to rank first the file that
 * defines a symbol named in the prompt. The folder is removed even when an assertion fails.
 */
using GarneTo.Api.Core.Repository;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.Sdlc;

public class RepositoryIndexTests
{
    [Fact]
    public async Task A_small_folder_is_indexed_with_its_symbols_and_imports_and_discovery_finds_the_named_file()
    {
        var root = Directory.CreateTempSubdirectory("garneto-index-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "src"));
            // Code under node_modules is expected to be left out of the index.
            Directory.CreateDirectory(Path.Combine(root, "node_modules", "lib"));
            File.WriteAllText(Path.Combine(root, "src", "invoice.ts"), "export class InvoiceTotals {}\n");
            File.WriteAllText(Path.Combine(root, "src", "app.ts"), "import { InvoiceTotals } from './invoice';\nexport function start() {}\n");
            File.WriteAllText(Path.Combine(root, "node_modules", "lib", "index.js"), "function hidden() {}\n");
            var index = new RepositoryIndexService(Options.Create(new RepositoryIndexOptions { RootPath = root }),
                NullRepositoryIndexCache.Instance, NullLogger<RepositoryIndexService>.Instance);

            await index.RefreshAsync();

            var snapshot = index.GetSnapshot();
            // File paths are relative to the root and use forward slashes;
            // node_modules/lib/index.js does not appear.
            Assert.Equal(["src/app.ts", "src/invoice.ts"], snapshot.Files.Select(file => file.Path).Order());
            Assert.Contains(snapshot.Symbols, symbol => symbol is { Name: "InvoiceTotals", FilePath: "src/invoice.ts", StartLine: 1 });
            // The import of './invoice' resolves to src/invoice.ts, with the extension supplied by
            // the index.
            Assert.Contains(snapshot.Edges, edge => edge is { FromFile: "src/app.ts", ToFile: "src/invoice.ts" });
            // The prompt names InvoiceTotals, so discovery should put its defining file first.
            var found = new FileDiscoveryService(new RepositoryGraphService(index), index, NullLogger<FileDiscoveryService>.Instance)
                .Discover("fix the InvoiceTotals rounding");
            Assert.Equal("src/invoice.ts", found.Files[0].Path);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
