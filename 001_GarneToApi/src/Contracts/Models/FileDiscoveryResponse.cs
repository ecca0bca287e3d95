/*
 * Returns a JSON list of file matches, each with a path, score, file type and the symbols and
 * paths that matched.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class FileDiscoveryResponse
{
    [JsonPropertyName("files")]
    public IReadOnlyList<FileDiscoveryMatch> Files { get; init; } = Array.Empty<FileDiscoveryMatch>();
}

public sealed class FileDiscoveryMatch
{
    [JsonPropertyName("path")]
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// Score is a double, and no range for it is fixed here.
    /// </summary>
    [JsonPropertyName("score")]
    public double Score { get; init; }

    [JsonPropertyName("fileType")]
    public string FileType { get; init; } = string.Empty;

    [JsonPropertyName("matchedSymbols")]
    public IReadOnlyList<string> MatchedSymbols { get; init; } = Array.Empty<string>();

    [JsonPropertyName("matchedPaths")]
    public IReadOnlyList<string> MatchedPaths { get; init; } = Array.Empty<string>();
}
