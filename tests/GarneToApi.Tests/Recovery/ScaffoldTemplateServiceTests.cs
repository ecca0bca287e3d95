/*
 * Lays a scaffold template down from a temp cache folder into a temp workspace. The test writes a
 * template manifest and files and a module manifest and files, then builds the registry and the
 * service over the same options and host. It applies the template with one module overlay and
 * checks the files written, the metadata returned, and the error for an unknown template id. Each
 * test instance owns both folders and removes them on Dispose.
 */
using GarneTo.Api.Core.Agent.Recovery.Templates;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.Recovery;

public sealed class ScaffoldTemplateServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own cache and
    /// workspace.
    /// </summary>
    private readonly string _cache = Directory.CreateTempSubdirectory("template-cache-").FullName;
    private readonly string _workspace = Directory.CreateTempSubdirectory("template-app-").FullName;

    public void Dispose()
    {
        Directory.Delete(_cache, true);
        Directory.Delete(_workspace, true);
    }

    /// <summary>
    /// Minimal IHostEnvironment whose content root is the cache folder and whose file provider
    /// serves nothing.
    /// </summary>
    private sealed class Host(string root) : IHostEnvironment
    {
        public string EnvironmentName { get; set; } = "Development";
        public string ApplicationName { get; set; } = "tests";
        public string ContentRootPath { get; set; } = root;
        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
    }

    /// <summary>
    /// Paths are relative to the cache root; parent folders are created first.
    /// </summary>
    private void Write(string path, string content)
    {
        var full = Path.Combine(_cache, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
    }

    [Fact]
    public async Task A_template_is_laid_down_with_the_app_name_and_its_modules_on_top_keeping_existing_files()
    {
        Write("templates/vite-react/manifest.json", "{ \"id\": \"vite-react\", \"displayName\": \"React (Vite)\", \"portAdapter\": \"vite\" }");
        // The "{{appName}}" placeholder is expected to be replaced with the app name passed to
        // ApplyAsync.
        Write("templates/vite-react/files/package.json", "{ \"name\": \"{{appName}}\" }");
        Write("templates/vite-react/files/src/pages/Home.jsx", "export default () => null");
        Write("templates/vite-react/files/README.md", "template readme");
        // The module's target "src" places its "pages/Notes.jsx" under src/pages in the workspace,
        // as checked below.
        Write("modules/notes/manifest.json", "{ \"target\": \"src\", \"entity\": \"Note\", \"route\": \"notes\" }");
        Write("modules/notes/files/pages/Notes.jsx", "export default () => null");
        // A README already in the workspace must survive even though the template also ships one.
        File.WriteAllText(Path.Combine(_workspace, "README.md"), "mine");
        var options = Options.Create(new ScaffoldTemplateOptions { CacheRoot = _cache });
        var host = new Host(_cache);
        var service = new ScaffoldTemplateService(new FileSystemScaffoldTemplateRegistry(options, host), options, host);

        var result = await service.ApplyAsync("vite-react", _workspace, "notes-app", overlayModules: [new ScaffoldModuleRef("notes")]);

        Assert.Equal("{ \"name\": \"notes-app\" }", File.ReadAllText(Path.Combine(_workspace, "package.json")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(_workspace, "README.md")));
        Assert.True(File.Exists(Path.Combine(_workspace, "src", "pages", "Notes.jsx")));
        // The manifest gives no build command, yet "npm run build" is expected for this template.
        Assert.Equal(("React (Vite)", "npm run build"), (result.DisplayName, result.BuildCommand));
        // Page names come from both the template's Home.jsx and the module's Notes.jsx, without
        // extensions; Order removes any dependence on enumeration order.
        Assert.Equal(["Home", "Notes"], result.ExistingPages.Order());
        Assert.Equal(["Note"], result.DomainEntities);
        Assert.Equal(["notes"], result.ExistingRoutes);
        // An id that is not in the cache raises InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ApplyAsync("missing", _workspace, "x"));
    }
}
