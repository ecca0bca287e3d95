using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Loads the golden task corpus.
/// </summary>
public interface IGoldenTaskCorpusLoader
{
    /// <summary>Load corpus JSON from the given path, or from the default location when none is given.</summary>
    Task<GoldenTaskCorpusDocument> LoadAsync(string? corpusPath = null, CancellationToken cancellationToken = default);
}
