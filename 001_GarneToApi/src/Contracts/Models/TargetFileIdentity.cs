/*
 * Describes one target file as a JSON-serializable object. It records where the file sits in a
 * workspace, whether it exists, its size, line count and hash, and the namespace, class, method
 * names, same-name candidates and preview lines found for it. Every property is init-only, so
 * values are fixed once the object initializer finishes.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class TargetFileIdentity
{
    /// <summary>
    /// Strings and lists default to empty values, so a property left unset serializes as an empty
    /// string or array rather than null.
    /// </summary>
    [JsonPropertyName("workspaceRoot")]
    public string WorkspaceRoot { get; init; } = string.Empty;

    [JsonPropertyName("targetPath")]
    public string TargetPath { get; init; } = string.Empty;

    [JsonPropertyName("absolutePath")]
    public string AbsolutePath { get; init; } = string.Empty;

    [JsonPropertyName("exists")]
    public bool Exists { get; init; }

    [JsonPropertyName("fileSize")]
    public long FileSize { get; init; }

    [JsonPropertyName("lineCount")]
    public int LineCount { get; init; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;

    [JsonPropertyName("namespace")]
    public string Namespace { get; init; } = string.Empty;

    [JsonPropertyName("className")]
    public string ClassName { get; init; } = string.Empty;

    [JsonPropertyName("methods")]
    public IReadOnlyList<string> Methods { get; init; } = Array.Empty<string>();

    [JsonPropertyName("sameNameCandidates")]
    public IReadOnlyList<string> SameNameCandidates { get; init; } = Array.Empty<string>();

    [JsonPropertyName("preview")]
    public IReadOnlyList<string> Preview { get; init; } = Array.Empty<string>();
}
