namespace GarneTo.Api.Core.Agent.Tools.Web;

/// <summary>A search backend; the lowest Priority among the available ones is asked first.</summary>
public interface IWebSearchProvider
{
    string Name { get; }

    int Priority { get; }

    bool IsAvailable { get; }

    Task<WebSearchResults> SearchAsync(string query, int maxResults, CancellationToken cancellationToken = default);
}

public sealed class WebSearchResults
{
    public string Query { get; init; } = string.Empty;

    public string ProviderName { get; init; } = string.Empty;

    public bool Succeeded { get; init; }

    public string? Error { get; init; }

    public IReadOnlyList<WebSearchResultItem> Items { get; init; } = Array.Empty<WebSearchResultItem>();
}

public sealed class WebSearchResultItem
{
    public string Title { get; init; } = string.Empty;

    public string Url { get; init; } = string.Empty;

    public string Snippet { get; init; } = string.Empty;

    /// <summary>Optional longer text about the page; empty when the provider gives none.</summary>
    public string? Summary { get; init; }
}
