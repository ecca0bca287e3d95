using GarneTo.Cloud.ModelGateway.Tools;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GarneTo.Tests.Routing;

public sealed class ManagedWebSearchTests
{
    [Fact]
    public async Task Glm_search_posts_the_query_and_returns_the_hits()
    {
        using var server = new LoopbackModelServer("""
            {"search_result":[
              {"title":"Kestrel","link":"https://example.test/kestrel","content":"web server"},
              {"title":"no link"},
              {"link":"https://example.test/only-link"},
              {"title":"third","link":"https://example.test/3"}]}
            """);
        var services = new ServiceCollection().AddHttpClient();
        services.Configure<ManagedWebSearchOptions>(o => { o.Enabled = true; o.BaseUrl = server.BaseUrl + "api/paas/v4"; o.ApiKey = "glm-key"; o.SearchEngine = ""; });
        services.AddSingleton<IManagedWebSearchProvider, GlmManagedWebSearchProvider>();
        services.AddSingleton<ManagedWebSearchService>();
        var search = services.BuildServiceProvider().GetRequiredService<ManagedWebSearchService>();

        var result = await search.SearchAsync("asp.net kestrel", maxResults: 2);

        Assert.True(result.Succeeded);
        Assert.Equal(
            [new ManagedWebSearchItem("Kestrel", "https://example.test/kestrel", "web server"),
             new ManagedWebSearchItem("https://example.test/only-link", "https://example.test/only-link", "")],
            result.Items);
        Assert.Equal("/api/paas/v4/web_search", server.Path);
        Assert.Equal("Bearer glm-key", server.Headers!["Authorization"]);
        Assert.Equal("asp.net kestrel", server.Body!.RootElement.GetProperty("search_query").GetString());
        Assert.Equal(ManagedWebSearchOptions.DefaultSearchEngine, server.Body.RootElement.GetProperty("search_engine").GetString());

        server.Reply("{\"error\":\"rate limited\"}", status: 429);
        var failed = await search.SearchAsync("again", 2);
        Assert.False(failed.Succeeded);
        Assert.Contains("429", failed.Error);
    }

    [Fact]
    public async Task A_null_result_from_the_provider_comes_back_as_a_failed_result()
    {
        var result = await new ManagedWebSearchService([new NullResultProvider()]).SearchAsync("kestrel", 2);

        Assert.False(result.Succeeded);
        Assert.Equal("null-provider", result.ProviderName);
        Assert.Empty(result.Items);
    }

    private sealed class NullResultProvider : IManagedWebSearchProvider
    {
        public string Name => "null-provider";
        public bool IsAvailable => true;
        public Task<ManagedWebSearchResult?> SearchAsync(string query, int maxResults, CancellationToken cancellationToken = default)
            => Task.FromResult<ManagedWebSearchResult?>(null);
    }
}
