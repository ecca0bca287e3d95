using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>
/// Describes one overlay module as it was applied. Target is the manifest's target folder, or "."
/// when the manifest leaves it blank. Provides and Replaces are empty lists when the manifest omits
/// them.
/// </summary>
public sealed record ScaffoldAppliedModule(
    string Id,
    string Target,
    IReadOnlyList<string> Provides,
    IReadOnlyList<string> Replaces,
    string? Entity,
    string? NavLabel,
    string? Route);

public interface IScaffoldTemplateService
{
    Task<ScaffoldTemplateApplyResult> ApplyAsync(
        string templateId,
        string workspaceRoot,
        string appName,
        CancellationToken cancellationToken = default,
        IReadOnlyList<ScaffoldModuleRef>? overlayModules = null);

    /// <summary>
    /// Only the manifest's Id is passed on, so implementations need just the id overload and the
    /// template is looked up again by id.
    /// </summary>
    Task<ScaffoldTemplateApplyResult> ApplyAsync(
        ScaffoldTemplate template,
        string workspaceRoot,
        string appName,
        CancellationToken cancellationToken = default,
        IReadOnlyList<ScaffoldModuleRef>? overlayModules = null)
    {
        return ApplyAsync(template.Manifest.Id, workspaceRoot, appName, cancellationToken, overlayModules);
    }
}

/// <summary>
/// Lays a starter template down in the workspace: its files are copied in (files already there
/// are kept), "{{appName}}" in them becomes the app's name, and each overlay module from the
/// module cache is stamped on top at its target folder. The result says what the app now holds
/// and how it installs, runs and builds.
/// </summary>
public sealed class ScaffoldTemplateService : IScaffoldTemplateService
{
    /// <summary>
    /// Matched ordinally, so only this exact, case-sensitive spelling is replaced.
    /// </summary>
    private const string AppNameToken = "{{appName}}";
    /// <summary>
    /// Web defaults read module manifests with camelCase and case-insensitive property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IScaffoldTemplateRegistry _registry;
    private readonly string _modulesRoot;
    private readonly ILogger<ScaffoldTemplateService>? _logger;

    public ScaffoldTemplateService(
        IScaffoldTemplateRegistry registry,
        IOptions<ScaffoldTemplateOptions> options,
        IHostEnvironment environment,
        ILogger<ScaffoldTemplateService>? logger = null)
    {
        _registry = registry;
        // Resolved once from options and the host content root; each overlay module is a subfolder
        // named by its id.
        _modulesRoot = ScaffoldTemplateCachePaths.ResolveModules(options.Value, environment.ContentRootPath);
        _logger = logger;
    }

    public Task<ScaffoldTemplateApplyResult> ApplyAsync(
        string templateId,
        string workspaceRoot,
        string appName,
        CancellationToken cancellationToken = default,
        IReadOnlyList<ScaffoldModuleRef>? overlayModules = null)
    {
        // An unknown id throws instead of returning an empty result.
        var template = _registry.Get(templateId)
            ?? throw new InvalidOperationException($"No scaffold template '{templateId}' is installed.");
        var appDirectory = Path.GetFullPath(workspaceRoot);
        var copied = new List<string>();
        // The template goes first without overwriting. Modules then copy with overwrite on, so a
        // module beats the template, and a later module in the list beats an earlier one at the
        // same path.
        CopyTree(template.FilesDirectory, appDirectory, appName, overwrite: false, copied, cancellationToken);

        var modules = new List<ScaffoldAppliedModule>();
        // A null overlay list means no modules.
        foreach (var module in overlayModules ?? Array.Empty<ScaffoldModuleRef>())
        {
            var moduleDirectory = Path.Combine(_modulesRoot, module.Id);
            // A missing module folder is only logged, and that module does not appear in the
            // result.
            if (!Directory.Exists(moduleDirectory))
            {
                _logger?.LogWarning("Scaffold module {Module} is not installed; skipping it.", module.Id);
                continue;
            }

            var manifest = ReadModuleManifest(moduleDirectory);
            var target = string.IsNullOrWhiteSpace(manifest.Target) ? "." : manifest.Target;
            // A module without a "files" folder copies nothing, yet it is still recorded in the
            // result with its manifest data.
            CopyTree(Path.Combine(moduleDirectory, "files"), Path.GetFullPath(Path.Combine(appDirectory, target)), appName, overwrite: true, copied, cancellationToken);
            modules.Add(new ScaffoldAppliedModule(module.Id, target, manifest.Provides ?? [], manifest.Replaces ?? [], manifest.Entity, manifest.NavLabel, manifest.Route));
        }

        // A file written by the template and again by a module is in the copied list twice. For
        // example, "src/App.tsx" from the template and "App.tsx" from a module with target "src"
        // collapse to one entry.
        var files = copied
            .Select(path => Path.GetRelativePath(appDirectory, path).Replace('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Commands are chosen from the final file list, so a module that adds a package.json can
        // switch the commands to npm.
        var (install, dev, build) = Commands(files);
        // The display name falls back to the id. Component and page names come from file paths,
        // while entities and routes come from module manifests with nulls dropped and duplicates
        // removed ignoring case.
        var result = new ScaffoldTemplateApplyResult(
            template.Manifest.Id,
            string.IsNullOrWhiteSpace(template.Manifest.DisplayName) ? template.Manifest.Id : template.Manifest.DisplayName,
            appDirectory,
            install,
            dev,
            build,
            NamesUnder(files, "components"),
            files,
            template.Manifest.Scope,
            modules,
            modules.Select(module => module.Entity).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            NamesUnder(files, "pages"),
            modules.Select(module => module.Route).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        _logger?.LogInformation("Scaffold template {Template} applied: {Files} file(s), {Modules} module(s).", template.Manifest.Id, files.Length, modules.Count);
        // All of the work is synchronous, so an already completed task is returned.
        return Task.FromResult(result);
    }

    private static void CopyTree(string source, string destination, string appName, bool overwrite, List<string> copied, CancellationToken cancellationToken)
    {
        // A missing source folder copies nothing and leaves the copied list unchanged.
        if (!Directory.Exists(source))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            // With overwrite off, a file already in the workspace is skipped and is not added to
            // the copied list, so it won't appear in the result's files.
            if (!overwrite && File.Exists(target))
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var bytes = File.ReadAllBytes(file);
            // Text files carry the app's name where the template says so; binary files are copied as they are.
            if (Array.IndexOf(bytes, (byte)0) < 0)
            {
                var text = System.Text.Encoding.UTF8.GetString(bytes);
                if (text.Contains(AppNameToken, StringComparison.Ordinal))
                {
                    bytes = System.Text.Encoding.UTF8.GetBytes(text.Replace(AppNameToken, appName, StringComparison.Ordinal));
                }
            }

            File.WriteAllBytes(target, bytes);
            copied.Add(target);
        }
    }

    private static (string Install, string Dev, string Build) Commands(IReadOnlyList<string> files)
    {
        // package.json is checked first, so a tree holding both it and a .csproj gets npm
        // commands. The file-name match is case-sensitive and applies at any depth.
        if (files.Any(path => Path.GetFileName(path) == "package.json"))
        {
            return ("npm install", "npm run dev", "npm run build");
        }

        return files.Any(path => path.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
            ? ("dotnet restore", "dotnet run", "dotnet build")
            : (string.Empty, string.Empty, string.Empty);
    }

    /// <summary>
    /// Any folder segment above the file may match, but the file name itself may not. For example,
    /// "src/components/ui/Button.tsx" yields "Button", while a root file "components.ts" is not
    /// matched.
    /// </summary>
    private static IReadOnlyList<string> NamesUnder(IReadOnlyList<string> files, string folder)
        => files
            .Where(path => path.Split('/').SkipLast(1).Contains(folder, StringComparer.OrdinalIgnoreCase))
            .Select(Path.GetFileNameWithoutExtension)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// A missing manifest, or one holding JSON null, gives all-null defaults, so the module targets
    /// "." with empty lists. Malformed JSON throws out of ApplyAsync.
    /// </summary>
    private static ModuleManifest ReadModuleManifest(string moduleDirectory)
    {
        var path = Path.Combine(moduleDirectory, "manifest.json");
        if (!File.Exists(path))
        {
            return new ModuleManifest();
        }

        return JsonSerializer.Deserialize<ModuleManifest>(File.ReadAllText(path), JsonOptions) ?? new ModuleManifest();
    }

    private sealed class ModuleManifest
    {
        public string? Target { get; set; }
        public IReadOnlyList<string>? Provides { get; set; }
        public IReadOnlyList<string>? Replaces { get; set; }
        public string? Entity { get; set; }
        public string? NavLabel { get; set; }
        public string? Route { get; set; }
    }
}
