using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>
/// The templates unpacked in the local cache: each folder holding a <c>manifest.json</c> is one
/// template, and its <c>files</c> folder is what gets copied. Read once and again on
/// <see cref="Reload"/>, after a sync changed the cache.
/// </summary>
public sealed class FileSystemScaffoldTemplateRegistry : IScaffoldTemplateRegistry
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _root;
    private readonly ILogger<FileSystemScaffoldTemplateRegistry>? _logger;
    private IReadOnlyList<ScaffoldTemplate>? _templates;

    public FileSystemScaffoldTemplateRegistry(
        IOptions<ScaffoldTemplateOptions> options,
        IHostEnvironment environment,
        ILogger<FileSystemScaffoldTemplateRegistry>? logger = null)
    {
        _root = ScaffoldTemplateCachePaths.Resolve(options.Value, environment.ContentRootPath);
        _logger = logger;
    }

    public IReadOnlyList<ScaffoldTemplate> GetAll() => _templates ??= Load();

    public ScaffoldTemplate? Get(string id) =>
        GetAll().FirstOrDefault(template => string.Equals(template.Manifest.Id, id, StringComparison.OrdinalIgnoreCase));

    public void Reload() => _templates = Load();

    private IReadOnlyList<ScaffoldTemplate> Load()
    {
        if (!Directory.Exists(_root))
        {
            return [];
        }

        var templates = new List<ScaffoldTemplate>();
        foreach (var directory in Directory.GetDirectories(_root).Order(StringComparer.Ordinal))
        {
            var manifestPath = Path.Combine(directory, "manifest.json");
            if (!File.Exists(manifestPath))
            {
                continue;
            }

            try
            {
                var manifest = JsonSerializer.Deserialize<ScaffoldTemplateManifest>(File.ReadAllText(manifestPath), JsonOptions);
                if (manifest is null)
                {
                    continue;
                }

                // A manifest without an id takes its folder's name, as the catalog lists it.
                if (string.IsNullOrWhiteSpace(manifest.Id))
                {
                    manifest.Id = Path.GetFileName(directory);
                }

                templates.Add(new ScaffoldTemplate(manifest, directory, Path.Combine(directory, "files")));
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                _logger?.LogWarning(ex, "Skipping scaffold template {Directory}: its manifest cannot be read.", directory);
            }
        }

        return templates;
    }
}
