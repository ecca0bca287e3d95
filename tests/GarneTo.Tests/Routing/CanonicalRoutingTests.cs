/*
 * Tests model routing against a fixed four-profile catalog. Services builds a fresh container with
 * a default chain of gemini-pro, deepseek-pro and deepseek-flash, a planning stage route for large
 * tasks and a Gemini own-key strategy, and each test resolves CanonicalModelRouter or
 * ModelExecutionRouter from it. The routing tests vary tier, prompt size, images and fixed mode,
 * then check the chosen model or the failure reason. In the execution tests, with no registered
 * ICloudModelProvider the call is not routed; with a DeepSeek provider aimed at a
 * LoopbackModelServer, the routed model id reaches the outgoing request body.
 */
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Cloud.ModelGateway.Execution;
using GarneTo.Cloud.ModelGateway.Providers;
using GarneTo.Cloud.ModelGateway.Providers.DeepSeek;
using GarneTo.Contracts.Cloud;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneTo.Tests.Routing;

public sealed class CanonicalRoutingTests
{
    /// <summary>
    /// The profile limits drive the tests below: deepseek-pro holds only 8,000 context tokens,
    /// gemini-pro allows only the Paid tier, and gemini-flash is the only profile with Vision.
    /// </summary>
    private static readonly ModelProfile[] Catalog =
    [
        new() { Provider = "deepseek", ModelId = "deepseek-flash", Capabilities = [ModelCapability.Coding], MaxContextTokens = 64_000 },
        new() { Provider = "deepseek", ModelId = "deepseek-pro", Capabilities = [ModelCapability.Coding, ModelCapability.Reasoning], MaxContextTokens = 8_000 },
        new() { Provider = "gemini", ModelId = "gemini-flash", Capabilities = [ModelCapability.Coding, ModelCapability.Vision] },
        new() { Provider = "gemini", ModelId = "gemini-pro", Capabilities = [ModelCapability.Coding, ModelCapability.Reasoning], AllowedTiers = ["Paid"] },
    ];

    /// <summary>
    /// extra runs after the shared registrations, so a test can add an HTTP client and a provider
    /// adapter; the base container registers no ICloudModelProvider.
    /// </summary>
    private static ServiceProvider Services(Action<IServiceCollection>? extra = null)
    {
        var services = new ServiceCollection();
        services.Configure<ModelProviderRegistryOptions>(o => o.Profiles.AddRange(Catalog));
        services.Configure<CanonicalRoutingOptions>(o =>
        {
            o.DefaultChain.AddRange(["gemini-pro", "deepseek-pro", "deepseek-flash"]);
            o.StageRoutes["planning"] = new() { ["large"] = ["deepseek-flash"] };
        });
        services.Configure<ProviderRoutingStrategyOptions>(o => o.Strategies.Add(new ProviderRoutingStrategy
        {
            Provider = "gemini",
            TaskChains = { ["review"] = ["gemini-flash"] },
            DefaultChain = ["gemini-pro"],
        }));
        services.AddSingleton<ModelProviderRegistry>();
        services.AddSingleton<CanonicalModelRouter>();
        services.AddSingleton<ModelExecutionRouter>();
        extra?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Complexity is fixed at Small and the capability doubles as TaskKind, so a call made with
    /// review carries the same key as the Gemini strategy's review task chain.
    /// </summary>
    private static CanonicalRouteRequest Request(AccessTier tier, string capability = "summary", bool hasImages = false, int inputTokens = 0) =>
        new(capability, TaskComplexity.Small, tier, [], HasImages: hasImages, EstimatedInputTokens: inputTokens, TaskKind: capability);

    [Fact]
    public void Tier_decides_which_models_the_chain_may_use()
    {
        var router = Services().GetRequiredService<CanonicalModelRouter>();

        // Free is served DeepSeek only, so the chain's Paid-only Gemini model is skipped.
        var free = router.Route(Request(AccessTier.Free));
        Assert.Equal(("deepseek", "deepseek-pro"), (free.Provider, free.ModelId));

        var paid = router.Route(Request(AccessTier.Paid));
        Assert.Equal(("gemini", "gemini-pro"), (paid.Provider, paid.ModelId));

        // Own-key routing follows the provider's strategy for the task type.
        var byok = router.Route(Request(AccessTier.Byok, "review") with { ByokProvider = "gemini" });
        Assert.Equal("gemini-flash", byok.ModelId);
    }

    [Fact]
    public void Chain_falls_back_past_models_that_cannot_serve_the_request()
    {
        var router = Services().GetRequiredService<CanonicalModelRouter>();

        // deepseek-pro's 8k context cannot take a 9k prompt, so the next chain model serves it.
        var large = router.Route(Request(AccessTier.Free, inputTokens: 9_000));
        Assert.Equal("deepseek-flash", large.ModelId);
        // Traced: gemini-pro fails the Free tier, deepseek-pro's 8,000 tokens are under 9,000, and
        // deepseek-flash's 64,000 fit; AttemptedChain lists all three in chain order.
        Assert.Equal(["gemini-pro", "deepseek-pro", "deepseek-flash"], large.AttemptedChain);

        // A stage route keyed by complexity replaces the default chain.
        var planning = router.Route(new CanonicalRouteRequest("planning", TaskComplexity.Large, AccessTier.Paid, []));
        // Large matches the large key under StageRoutes for planning, so deepseek-flash wins even
        // though the Paid tier could take gemini-pro from the default chain.
        Assert.Equal("deepseek-flash", planning.ModelId);

        // Vision is required: no chain model has it, so the first eligible profile in the registry wins.
        var vision = router.Route(Request(AccessTier.Paid, hasImages: true));
        Assert.Equal("gemini-flash", vision.ModelId);
    }

    [Fact]
    public async Task Unroutable_requests_fail_with_a_reason_and_call_nothing()
    {
        using var services = Services();
        var router = services.GetRequiredService<CanonicalModelRouter>();

        // These checks match the failure text by substring, so rewording the router's reasons
        // breaks them.
        var standard = router.Route(Request(AccessTier.Standard));
        Assert.False(standard.Succeeded);
        Assert.Null(standard.ModelId);
        Assert.Contains("No enabled model", standard.FailureReason);

        var fixedElsewhere = router.Route(Request(AccessTier.Free) with { Mode = RoutingMode.Fixed, FixedModelId = "gemini-pro" });
        Assert.False(fixedElsewhere.Succeeded);
        // gemini-pro is Paid-only, so fixing it under Free fails rather than using another model,
        // and the reason names the fixed model.
        Assert.Contains("gemini-pro", fixedElsewhere.FailureReason);

        // The router picks DeepSeek, but no adapter is registered for it.
        var execution = services.GetRequiredService<ModelExecutionRouter>();
        var result = await execution.ExecuteAsync(
            new ModelGenerateRequest("summary", [new ModelMessage("user", "hi")], "run-1", "key-1"), AccessTier.Free);
        // Routed being false does not clear SelectedProvider, so the routing decision stays
        // visible in the failed result.
        Assert.False(result.Routed);
        Assert.Equal("deepseek", result.SelectedProvider);
        Assert.Contains("No managed adapter", result.RouteFailureReason);
    }

    [Fact]
    public async Task Execution_router_sends_the_routed_model_to_its_provider()
    {
        // The canned body is an OpenAI-style chat completion whose content is itself a JSON
        // string; afterwards the test reads the request path and the parsed request body back from
        // the server.
        using var server = new LoopbackModelServer("""
            {"choices":[{"message":{"content":"{\"answer\":42}"},"finish_reason":"stop"}],
             "usage":{"prompt_tokens":7,"completion_tokens":3,"total_tokens":10}}
            """);
        using var services = Services(s =>
        {
            s.AddHttpClient();
            // BaseUrl is joined to v1 with no slash, and the path assertion below expects
            // /v1/chat/completions, so the provider appends /chat/completions to this base.
            s.Configure<CloudDeepSeekOptions>(o => { o.BaseUrl = server.BaseUrl + "v1"; o.ApiKey = "test-key"; });
            s.AddSingleton<ICloudModelProvider, CloudDeepSeekProvider>();
        });

        var result = await services.GetRequiredService<ModelExecutionRouter>().ExecuteAsync(
            new ModelGenerateRequest("summary", [new ModelMessage("user", "What is 6 x 7?")], "run-1", "key-1"), AccessTier.Free);

        Assert.True(result.Routed);
        Assert.Equal(("deepseek", "deepseek-pro"), (result.SelectedProvider, result.SelectedModel));
        Assert.Equal("{\"answer\":42}", result.Result!.Content);
        // 10 matches the canned usage total_tokens, which is 7 prompt tokens plus 3 completion
        // tokens.
        Assert.Equal(10, result.Result.TotalTokens);
        Assert.Equal("/v1/chat/completions", server.Path);
        Assert.Equal("deepseek-pro", server.Body!.RootElement.GetProperty("model").GetString());
        Assert.Equal("What is 6 x 7?", server.Body.RootElement.GetProperty("messages")[0].GetProperty("content").GetString());
    }
}
