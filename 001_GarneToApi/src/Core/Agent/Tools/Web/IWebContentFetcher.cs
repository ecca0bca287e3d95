namespace GarneTo.Api.Core.Agent.Tools.Web;

/// <summary>Fetches a URL over HTTP(S) and returns readable text, to read a doc or a source before writing against it. One verb — GET — so no input to this surface can name state that already exists; opening lives on the preview panel.</summary>
public interface IWebContentFetcher
{
    /// <summary>
    /// Only GET is used, so a fetched URL cannot change state elsewhere.
    /// </summary>
    Task<WebFetchResult> FetchAsync(string url, CancellationToken cancellationToken = default);
}
