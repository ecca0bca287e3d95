using System.Text.Json;
using System.Text.Json.Serialization;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>Reads a golden task corpus from the JSON file the caller names.</summary>
public sealed class GoldenTaskCorpusLoader : IGoldenTaskCorpusLoader
{
    // Enums by name, as the worker writes this document (GET corpus) and as its categories stand.
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    public async Task<GoldenTaskCorpusDocument> LoadAsync(string? corpusPath = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(corpusPath))
        {
            throw new ArgumentException("A golden task corpus path is required.", nameof(corpusPath));
        }

        await using var stream = File.OpenRead(Path.GetFullPath(corpusPath));
        return await JsonSerializer.DeserializeAsync<GoldenTaskCorpusDocument>(stream, JsonOptions, cancellationToken)
            ?? throw new InvalidDataException($"The golden task corpus at {corpusPath} is empty.");
    }
}
