using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarneTo.Api.Infrastructure.LLM.Cloud;

namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>
/// Brings the local template cache in step with the cloud catalog: installs what is new or changed
/// (<see cref="CloudScaffoldTemplateCatalog.EnsureLocalAsync"/> skips an archive already unpacked)
/// and removes downloaded packages the catalog no longer lists.
/// </summary>
public sealed class ScaffoldTemplateRemoteSync : IScaffoldTemplateRemoteSync
{
    private static readonly TimeSpan RefreshWindow = TimeSpan.FromHours(6);

    // Shared by every instance: the typed HTTP client makes this class transient.
    private static readonly object Gate = new();
    private static Task? _sync;
    private static DateTimeOffset _lastRefresh = DateTimeOffset.MinValue;

    private readonly CloudScaffoldTemplateCatalog _catalog;
    private readonly IScaffoldTemplateRegistry _registry;
    private readonly string _templatesRoot;
    private readonly ILogger<ScaffoldTemplateRemoteSync>? _logger;

    public ScaffoldTemplateRemoteSync(
        HttpClient httpClient,
        IOptions<ScaffoldTemplateOptions> options,
        IOptions<CloudGatewayOptions> cloudOptions,
        IWorkerCloudAccessTokenStore tokenStore,
        IHostEnvironment environment,
        IScaffoldTemplateRegistry registry,
        ILoggerFactory? loggerFactory = null)
    {
        _catalog = new CloudScaffoldTemplateCatalog(httpClient, options, cloudOptions, tokenStore, environment,
            loggerFactory?.CreateLogger<CloudScaffoldTemplateCatalog>());
        _registry = registry;
        _templatesRoot = ScaffoldTemplateCachePaths.Resolve(options.Value, environment.ContentRootPath);
        _logger = loggerFactory?.CreateLogger<ScaffoldTemplateRemoteSync>();
    }

    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        lock (Gate)
        {
            if (_sync is { IsCompleted: false } || DateTimeOffset.UtcNow - _lastRefresh < RefreshWindow)
            {
                return _sync ?? Task.CompletedTask;
            }

            _lastRefresh = DateTimeOffset.UtcNow;
            return _sync = ReconcileAsync(cancellationToken);
        }
    }

    public Task EnsureAvailableAsync(string templateId, CancellationToken cancellationToken = default)
    {
        if (_sync is { IsCompleted: true } && _registry is FileSystemScaffoldTemplateRegistry files)
        {
            files.Reload();
        }

        return Task.CompletedTask;
    }

    private async Task ReconcileAsync(CancellationToken cancellationToken)
    {
        try
        {
            var packages = await _catalog.GetAvailableAsync(cancellationToken).ConfigureAwait(false);
            if (packages.Count == 0)
            {
                return;
            }

            foreach (var package in packages.Where(package => !package.IsModule))
            {
                await _catalog.EnsureLocalAsync(package.Id, cancellationToken).ConfigureAwait(false);
            }

            // Only downloaded packages (they carry the catalog's marker) are removed; a template
            // put in the cache by hand stays.
            var listed = packages.Select(package => package.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var directory in Directory.Exists(_templatesRoot) ? Directory.GetDirectories(_templatesRoot) : [])
            {
                if (!listed.Contains(Path.GetFileName(directory))
                    && File.Exists(Path.Combine(directory, CloudScaffoldTemplateCatalog.MarkerFile)))
                {
                    Directory.Delete(directory, true);
                }
            }

            (_registry as FileSystemScaffoldTemplateRegistry)?.Reload();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed refresh leaves the local catalog as it was.
            _logger?.LogWarning(ex, "Scaffold template sync failed; the local templates stay in use.");
        }
    }
}

/// <summary>Starts the template sync once the worker is up, without holding up its start.</summary>
public sealed class ScaffoldTemplateRemoteHostedService(IScaffoldTemplateRemoteSync sync) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();
        try
        {
            await sync.RefreshAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The worker is stopping.
        }
    }
}
