/*
 * Immutable record describing one URL fetch: the requested and final URLs, the status, the content
 * type, the extracted text and any error.
 */
namespace GarneTo.Api.Core.Agent.Tools.Web;

/// <summary>
/// The outcome of fetching a single URL.
/// </summary>
public sealed record WebFetchResult
{
    public bool Succeeded { get; init; }
    public string Url { get; init; } = string.Empty;
    public string FinalUrl { get; init; } = string.Empty;
    /// <summary>
    /// Null means no status code was recorded.
    /// </summary>
    public int? StatusCode { get; init; }
    public string ContentType { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public bool Truncated { get; init; }
    public string? Error { get; init; }
}
