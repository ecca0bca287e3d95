using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Finds where a symbol is used across the indexed workspace. Each file is searched by the handler
/// of its language; with a target path, only files of the target's language are searched.
/// </summary>
public sealed class UsageSearchService : IUsageSearchService
{
    /// <summary>
    /// 512 * 1024 = 524288 bytes; larger files are left out of the search.
    /// </summary>
    private const long MaxFileBytes = 512 * 1024;
    private readonly IRepositoryIndexService _repositoryIndexService;
    private readonly ILanguageHandlerRegistry _languageHandlerRegistry;

    public UsageSearchService(IRepositoryIndexService repositoryIndexService, ILanguageHandlerRegistry languageHandlerRegistry)
    {
        _repositoryIndexService = repositoryIndexService;
        _languageHandlerRegistry = languageHandlerRegistry;
    }

    public UsageSearchResult Search(UsageSearchQuery query)
    {
        var symbol = query.Symbol?.Trim() ?? string.Empty;
        var snapshot = _repositoryIndexService.GetSnapshot();
        // A blank symbol or a missing workspace root gives a result with no usages, not an error.
        if (string.IsNullOrWhiteSpace(symbol) || string.IsNullOrWhiteSpace(snapshot.RootPath) || !Directory.Exists(snapshot.RootPath))
        {
            return new UsageSearchResult { Symbol = symbol };
        }

        var targetHandler = string.IsNullOrWhiteSpace(query.TargetPath) ? null : _languageHandlerRegistry.Resolve(query.TargetPath);
        // Zero or negative means the default of 120.
        var maxUsages = query.MaxUsages <= 0 ? 120 : query.MaxUsages;
        var usages = new List<SymbolUsageEntry>();
        // Files are grouped by handler, so each handler is called once with all of its files.
        foreach (var group in snapshot.Files.GroupBy(file => _languageHandlerRegistry.Resolve(file.Path, file.FileType)))
        {
            // Handlers are compared by reference, so this relies on the registry returning the
            // same instance for a language.
            if (targetHandler is not null && !ReferenceEquals(group.Key, targetHandler))
            {
                continue;
            }

            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in group)
            {
                // Index paths use '/', which is turned into the platform separator here.
                var absolutePath = Path.Combine(snapshot.RootPath, file.Path.Replace('/', Path.DirectorySeparatorChar));
                // A file that cannot be read is skipped, and the search goes on without it.
                try
                {
                    if (File.Exists(absolutePath) && new FileInfo(absolutePath).Length <= MaxFileBytes)
                    {
                        files[file.Path] = File.ReadAllText(absolutePath);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            usages.AddRange(group.Key.ResolveReferences(new UsageLanguageSearchContext(query, files)).Usages);
            // The group that reaches the limit is kept whole; the surplus is cut when the result
            // is built.
            if (usages.Count >= maxUsages)
            {
                break;
            }
        }

        return new UsageSearchResult { Symbol = symbol, Usages = usages.Take(maxUsages).ToArray() };
    }
}
