/*
 * Checks how LlmProviderFactory builds providers from a real dependency-injection container whose
 * DeepSeek base URL points at a LoopbackServer. That server answers every request with the same
 * chat-completion JSON and records what it received. The first test checks that a selection's own
 * API key reaches the server as a Bearer header, and that a second identical request is answered
 * from the singleton response cache, so the server sees exactly one request. The second test
 * checks that a local selection whose execution throws lets the exception escape and never fails
 * over to the configured remote provider.
 */
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GarneToApi.Tests.Infrastructure;

public sealed class ProviderFactoryTests
{
    [Fact]
    public async Task Factory_sends_a_selection_with_its_own_key_to_the_provider_once_and_answers_a_repeat_from_the_cache()
    {
        // The message content is itself a JSON string, so the provider's Payload parses to an
        // object with "ok": true, which both tests read back.
        using var server = new LoopbackServer(_ => LoopbackServer.Json("""
            {"choices":[{"message":{"content":"{\"ok\":true}"},"finish_reason":"stop"}],"usage":{"prompt_tokens":3,"completion_tokens":1}}
            """));
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddHttpClient();
        // Only the base URL is configured and no ApiKey, so any Authorization header the server
        // sees can only come from the selection.
        services.Configure<DeepSeekOptions>(options => options.BaseUrl = server.BaseUrl);
        services.AddScoped<IByokCredentialAccessor, ByokCredentialAccessor>();
        services.AddScoped<DeepSeekProvider>();
        // The cache is registered as a singleton, so both ExecuteAsync calls below share it even
        // though the factory and providers are scoped.
        services.AddSingleton<ILlmResponseCache, MemoryLlmResponseCache>();
        services.AddSingleton<LlmConcurrencyRegistry>();
        services.AddScoped<ILLMProviderFactory, LlmProviderFactory>();
        // The factory and providers are scoped, so they are resolved through this scope, which
        // disposes them when the test ends.
        using var scope = services.BuildServiceProvider().CreateScope();
        var request = new LlmExecutionRequest { TaskType = TaskType.Generate, Messages = [new PromptMessage { Role = "user", Content = "hi" }] };

        var provider = scope.ServiceProvider.GetRequiredService<ILLMProviderFactory>()
            .Create(new LlmProviderSelection("deepseek", LlmExecutionProfile.Fast, ApiKey: "user-key"));
        var first = await provider.ExecuteAsync(request);
        var repeat = await provider.ExecuteAsync(request);

        // Assert.Single means only one HTTP request reached the server across both calls, and its
        // header carries the selection's key.
        Assert.Equal("Bearer user-key", Assert.Single(server.Requests).Headers["Authorization"]);
        Assert.True(first.Payload.GetProperty("ok").GetBoolean());
        // The repeat decodes the same payload, so the cached answer matches the first one.
        Assert.True(repeat.Payload.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task A_local_selection_that_fails_never_fails_over_to_a_remote_provider()
    {
        using var server = new LoopbackServer(_ => LoopbackServer.Json("""
            {"choices":[{"message":{"content":"{\"ok\":true}"},"finish_reason":"stop"}],"usage":{"prompt_tokens":3,"completion_tokens":1}}
            """));
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddHttpClient();
        // A remote key and a fallback list naming deepseek are configured, so a failover would be
        // possible if the factory ever chose one.
        services.Configure<DeepSeekOptions>(options => { options.BaseUrl = server.BaseUrl; options.ApiKey = "remote-key"; });
        services.Configure<LlmProviderFailoverOptions>(options => options.RemoteFallbackProviders = ["deepseek"]);
        services.AddScoped<IByokCredentialAccessor, ByokCredentialAccessor>();
        services.AddScoped<DeepSeekProvider>();
        services.AddScoped<LocalLLMProvider>();
        // This writer is the only component registered here that throws IOException, so the
        // expected exception shows the local path failed through it.
        services.AddSingleton<ILLMTraceWriter, FailingTraceWriter>();
        services.AddSingleton<LlmConcurrencyRegistry>();
        services.AddScoped<ILLMProviderFactory, LlmProviderFactory>();
        using var scope = services.BuildServiceProvider().CreateScope();
        var request = new LlmExecutionRequest { TaskType = TaskType.Generate, Messages = [new PromptMessage { Role = "user", Content = "hi" }] };

        var provider = scope.ServiceProvider.GetRequiredService<ILLMProviderFactory>()
            .Create(new LlmProviderSelection("gemini", LlmExecutionProfile.Fast, UseLocal: true));

        // Assert.Empty on the server's requests shows the failure was not retried against the
        // remote provider.
        await Assert.ThrowsAsync<IOException>(() => provider.ExecuteAsync(request));
        Assert.Empty(server.Requests);
    }

    /// <summary>
    /// WriteAsync always throws, while canonical trace writes complete normally.
    /// </summary>
    private sealed class FailingTraceWriter : ILLMTraceWriter
    {
        public string TraceFilePath => "";
        public Task WriteAsync(string entryType, object metadata, string content, CancellationToken cancellationToken = default) => throw new IOException("local model down");
        public Task WriteCanonicalTraceAsync(CanonicalTraceEntry entry, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
