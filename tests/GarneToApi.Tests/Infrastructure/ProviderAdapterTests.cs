/*
 * Tests the provider adapters — DeepSeek, a configurable OpenAI-compatible provider, Gemini and
 * the cloud gateway — against loopback servers. Each test checks the path, headers and JSON body
 * that were sent, and how the reply is mapped onto an LlmProviderResponse or onto stream chunks.
 * NoStoredKeys holds no stored keys, so each adapter takes its key from its options. Request
 * builds a system plus user message pair; Body parses a recorded request body. The tests also
 * cover error classification, truncated answers and unknown provider ids.
 */
using Xunit;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace GarneToApi.Tests.Infrastructure;

public sealed class ProviderAdapterTests
{
    /// <summary>
    /// Stores nothing and returns null for any provider id, so the keys in the options are the ones
    /// that end up in the headers.
    /// </summary>
    private sealed class NoStoredKeys : IByokCredentialAccessor
    {
        public string CurrentProviderId => null!;
        public void Select(string providerId) { }
        public void Set(string providerId, string apiKey) { }
        public string Get(string providerId) => null!;
    }

    /// <summary>
    /// Defaults to the JSON-object format and an empty model, leaving model choice to the adapter.
    /// </summary>
    private static LlmExecutionRequest Request(LlmResponseFormat format = LlmResponseFormat.JsonObject, string model = "") => new()
    {
        TaskType = TaskType.Generate,
        TemplateId = "test",
        Model = model,
        ResponseFormat = format,
        Messages =
        [
            new PromptMessage { Role = "system", Content = "Answer in JSON." },
            new PromptMessage { Role = "user", Content = "Say hi." }
        ]
    };

    /// <summary>
    /// Index 0 is the first recorded request; tests that make two calls pass 1 for the second.
    /// </summary>
    private static JsonElement Body(LoopbackServer server, int index = 0) => JsonDocument.Parse(server.Requests[index].Body).RootElement;

    [Fact]
    public async Task DeepSeek_posts_chat_completion_and_reads_json_answer_and_usage()
    {
        // The answer puts "Sure: " before the JSON, yet the payload asserts greeting "hi", so the
        // JSON object is read out of the surrounding text.
        using var server = new LoopbackServer(_ => LoopbackServer.Json("""
            {"model":"deepseek-reasoning","choices":[{"message":{"content":"Sure: {\"greeting\":\"hi\"}","reasoning_content":"think"},"finish_reason":"stop"}],
             "usage":{"prompt_tokens":12,"completion_tokens":5,"prompt_cache_hit_tokens":8}}
            """));
        // The /v1 base path is kept, giving /v1/chat/completions.
        var options = new DeepSeekOptions { BaseUrl = server.BaseUrl + "/v1", ApiKey = "ds-key" };
        options.Reasoning.Model = "deepseek-reasoning";
        var provider = new DeepSeekProvider(new PlainHttpClientFactory(), Options.Create(options), new NoStoredKeys(), NullLogger<DeepSeekProvider>.Instance);
        var request = Request();

        // The Reasoning profile selects Reasoning.Model, and ThinkingLevel.High is sent as
        // reasoning_effort "high".
        var response = await provider.ExecuteAsync(new LlmExecutionRequest
        {
            TaskType = request.TaskType, Messages = request.Messages, Profile = LlmExecutionProfile.Reasoning, ThinkingLevel = ThinkingLevel.High
        });

        var seen = server.Requests.Single();
        Assert.Equal("/v1/chat/completions", seen.PathAndQuery);
        Assert.Equal("Bearer ds-key", seen.Headers["Authorization"]);
        var body = Body(server);
        Assert.Equal("deepseek-reasoning", body.GetProperty("model").GetString());
        Assert.Equal("json_object", body.GetProperty("response_format").GetProperty("type").GetString());
        Assert.Equal("high", body.GetProperty("thinking").GetProperty("reasoning_effort").GetString());
        Assert.Equal("user", body.GetProperty("messages")[1].GetProperty("role").GetString());
        Assert.True(response.Success);
        Assert.Equal("hi", response.Payload.GetProperty("greeting").GetString());
        // The total is 12 + 5 = 17; the 8 cached tokens come from prompt_cache_hit_tokens.
        Assert.Equal((12, 5, 17, 8), (response.PromptTokens, response.CompletionTokens, response.TotalTokens, response.CachedPromptTokens));
        Assert.True(response.ReasoningContentPresent);
    }

    [Fact]
    public async Task Json_answer_cut_by_the_token_limit_is_an_unsuccessful_truncation()
    {
        // The content stops mid-string and finish_reason is "length", so the reply must be
        // reported as a truncation failure rather than a success.
        using var server = new LoopbackServer(_ => LoopbackServer.Json("""
            {"choices":[{"message":{"content":"{\"greeting\":\"h"},"finish_reason":"length"}],"usage":{"prompt_tokens":1,"completion_tokens":1}}
            """));
        var provider = new DeepSeekProvider(new PlainHttpClientFactory(), Options.Create(new DeepSeekOptions { BaseUrl = server.BaseUrl, ApiKey = "k" }),
            new NoStoredKeys(), NullLogger<DeepSeekProvider>.Instance);

        var response = await provider.ExecuteAsync(Request());

        Assert.False(response.Success);
        Assert.Equal("LlmOutputTruncated", response.FailureType);
        Assert.Equal("length", response.FinishReason);
    }

    [Fact]
    public async Task Provider_error_status_is_classified_and_named_in_the_message()
    {
        // 402 with a balance error must be tagged BalanceExhausted and given a user-facing reason.
        using var server = new LoopbackServer(_ => LoopbackServer.Json("""{"error":"Insufficient Balance"}""", 402));
        var provider = new DeepSeekProvider(new PlainHttpClientFactory(), Options.Create(new DeepSeekOptions { BaseUrl = server.BaseUrl, ApiKey = "k" }),
            new NoStoredKeys(), NullLogger<DeepSeekProvider>.Instance);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.ExecuteAsync(Request()));

        Assert.Contains("status 402", error.Message);
        Assert.Equal(ProviderFailureClassification.BalanceExhausted, error.Data["FailureType"]);
        Assert.Contains("run out of balance", ProviderFailureClassification.UserReason(error));
        // A balance failure is not retried; an overloaded provider's tagged failure is, even wrapped.
        Assert.False(ProviderFailureClassification.IsTransient(error));
        // The 503 failure is an inner exception here, so transience is still found through the
        // wrapper.
        Assert.True(ProviderFailureClassification.IsTransient(new Exception("run failed", ProviderFailureClassification.Failure(503, "busy"))));
    }

    [Fact]
    public async Task OpenAi_compatible_provider_lists_models_and_streams_with_its_headers_and_alias()
    {
        // GET requests get the model list; any other request gets a stream of three events
        // followed by "[DONE]".
        using var server = new LoopbackServer(seen => seen.Method == "GET"
            ? LoopbackServer.Json("""{"data":[{"id":"m-large"},{"id":"m-small"}]}""")
            : LoopbackServer.Events(
                """{"model":"m-large","choices":[{"delta":{"content":"Hel"}}]}""",
                """{"choices":[{"delta":{"content":"lo"},"finish_reason":"stop"}]}""",
                """{"choices":[],"usage":{"prompt_tokens":3,"completion_tokens":2,"prompt_tokens_details":{"cached_tokens":1}}}""",
                "[DONE]"));
        var options = new OpenAiCompatibleOptions
        {
            Providers =
            [
                new OpenAiCompatibleProviderConfig
                {
                    // DefaultModel "large" resolves through the alias to "m-large", which is the
                    // model the request body must carry.
                    ProviderId = "acme", BaseUrl = server.BaseUrl + "/v1", ApiKey = "acme-key", DefaultModel = "large",
                    ModelAliases = new(StringComparer.OrdinalIgnoreCase) { ["large"] = "m-large" },
                    CustomHeaders = new(StringComparer.OrdinalIgnoreCase) { ["X-Team"] = "blue" }
                }
            ]
        };
        var provider = new OpenAiCompatibleProvider(new PlainHttpClientFactory(), Options.Create(options), new NoStoredKeys(),
            NullLogger<OpenAiCompatibleProvider>.Instance).ForProvider("ACME");

        var models = await provider.ListModelsAsync();
        var chunks = new List<LlmStreamChunk>();
        await foreach (var chunk in provider.ExecuteStreamAsync(Request(LlmResponseFormat.PlainText)))
        {
            chunks.Add(chunk);
        }

        Assert.Equal(["m-large", "m-small"], models);
        Assert.Equal("/v1/models", server.Requests[0].PathAndQuery);
        Assert.Equal("/v1/chat/completions", server.Requests[1].PathAndQuery);
        Assert.Equal("blue", server.Requests[1].Headers["X-Team"]);
        var body = Body(server, 1);
        Assert.Equal("m-large", body.GetProperty("model").GetString());
        Assert.True(body.GetProperty("stream").GetBoolean());
        // PlainText sends no response_format at all.
        Assert.False(body.TryGetProperty("response_format", out _));
        Assert.Equal("Hello", string.Concat(chunks.Select(chunk => chunk.Delta)));
        var final = chunks[^1];
        Assert.True(final.IsFinal);
        // The final chunk takes usage from the last event, whose choices list is empty: 3 prompt,
        // 2 completion and 1 cached from prompt_tokens_details.
        Assert.Equal((3, 2, 1, "stop", "m-large"), (final.PromptTokens, final.CompletionTokens, final.CachedPromptTokens, final.FinishReason, final.Model));
    }

    [Fact]
    public async Task OpenAi_compatible_provider_refuses_an_unconfigured_id()
    {
        // No providers are configured, so both an explicit id and a call made without one fail.
        var provider = new OpenAiCompatibleProvider(new PlainHttpClientFactory(), Options.Create(new OpenAiCompatibleOptions()), new NoStoredKeys(),
            NullLogger<OpenAiCompatibleProvider>.Instance);

        Assert.Throws<InvalidOperationException>(() => provider.ForProvider("nobody"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.ExecuteAsync(Request()));
    }

    [Fact]
    public async Task Gemini_posts_generate_content_and_separates_thoughts_from_the_answer()
    {
        // Two parts come back: one flagged as a thought and one holding the answer.
        using var server = new LoopbackServer(_ => LoopbackServer.Json("""
            {"modelVersion":"gemini-flash-latest","candidates":[{"content":{"role":"model","parts":[{"text":"pondering","thought":true},{"text":"{\"ok\":true}"}]},"finishReason":"STOP"}],
             "usageMetadata":{"promptTokenCount":7,"candidatesTokenCount":3,"cachedContentTokenCount":2}}
            """));
        var provider = new GeminiProvider(new PlainHttpClientFactory(), Options.Create(new GeminiOptions { BaseUrl = server.BaseUrl, ApiKey = "g-key" }),
            new NoStoredKeys(), NullLogger<GeminiProvider>.Instance);
        var request = Request(model: "gemini-flash");

        // An assistant message is added to check role mapping: the system text goes to
        // systemInstruction and the assistant becomes role "model".
        var response = await provider.ExecuteAsync(new LlmExecutionRequest
        {
            Model = request.Model, Messages = [.. request.Messages, new PromptMessage { Role = "assistant", Content = "earlier" }], ThinkingLevel = ThinkingLevel.Low
        });

        var seen = server.Requests.Single();
        // The request asked for "gemini-flash", but the path uses "gemini-flash-latest"; in the
        // stream test "gemini-pro" is used unchanged.
        Assert.Equal("/v1beta/models/gemini-flash-latest:generateContent", seen.PathAndQuery);
        Assert.Equal("g-key", seen.Headers["x-goog-api-key"]);
        var body = Body(server);
        Assert.Equal("Answer in JSON.", body.GetProperty("systemInstruction").GetProperty("parts")[0].GetProperty("text").GetString());
        Assert.Equal(["user", "model"], body.GetProperty("contents").EnumerateArray().Select(content => content.GetProperty("role").GetString()));
        var generation = body.GetProperty("generationConfig");
        Assert.Equal("application/json", generation.GetProperty("responseMimeType").GetString());
        // ThinkingLevel.Low is sent as a thinking budget of 512.
        Assert.Equal(512, generation.GetProperty("thinkingConfig").GetProperty("thinkingBudget").GetInt32());
        Assert.True(response.Success);
        Assert.True(response.Payload.GetProperty("ok").GetBoolean());
        // STOP becomes "stop"; the thought part is only counted (9 characters) and is kept out of
        // the payload.
        Assert.Equal(("stop", 7, 3, "pondering".Length, 2),
            (response.FinishReason, response.PromptTokens, response.CompletionTokens, response.RawReasoningContentLength, response.CachedPromptTokens));
    }

    [Fact]
    public async Task Gemini_streams_server_sent_candidates()
    {
        // The second event finishes with MAX_TOKENS and carries the usage.
        using var server = new LoopbackServer(_ => LoopbackServer.Events(
            """{"candidates":[{"content":{"parts":[{"text":"Hi "}]}}]}""",
            """{"candidates":[{"content":{"parts":[{"text":"there"}]},"finishReason":"MAX_TOKENS"}],"usageMetadata":{"promptTokenCount":4,"candidatesTokenCount":2}}"""));
        var provider = new GeminiProvider(new PlainHttpClientFactory(), Options.Create(new GeminiOptions { BaseUrl = server.BaseUrl, ApiKey = "g-key" }),
            new NoStoredKeys(), NullLogger<GeminiProvider>.Instance);

        var chunks = new List<LlmStreamChunk>();
        await foreach (var chunk in provider.ExecuteStreamAsync(Request(LlmResponseFormat.PlainText, "gemini-pro")))
        {
            chunks.Add(chunk);
        }

        Assert.Equal("/v1beta/models/gemini-pro:streamGenerateContent?alt=sse", server.Requests.Single().PathAndQuery);
        Assert.Equal("Hi there", string.Concat(chunks.Select(chunk => chunk.Delta)));
        // MAX_TOKENS maps to "length", and the total is 4 + 2 = 6.
        Assert.Equal(("length", 6), (chunks[^1].FinishReason, chunks[^1].TotalTokens));
    }

    /// <summary>
    /// The gateway is enabled and reads an account token valid for one hour from the store.
    /// </summary>
    private static CloudGatewayProvider Gateway(LoopbackServer server, string token)
    {
        var tokens = new InMemoryWorkerCloudAccessTokenStore(TimeProvider.System);
        tokens.Set(token, DateTimeOffset.UtcNow.AddHours(1));
        return new CloudGatewayProvider(new PlainHttpClientFactory(), new FixedMonitor<CloudGatewayOptions>(new CloudGatewayOptions { Enabled = true, BaseUrl = server.BaseUrl }),
            new CloudAccessTokenContext(), tokens, NullLogger<CloudGatewayProvider>.Instance);
    }

    [Fact]
    public async Task Cloud_gateway_generates_under_the_account_token_and_streams()
    {
        // Requests whose path ends in /generate get a JSON answer; all others get a stream of
        // events.
        using var server = new LoopbackServer(seen => seen.PathAndQuery.EndsWith("/generate")
            ? LoopbackServer.Json("""
                {"content":"{\"done\":true}","cloudRunId":"r","modelCallId":"c","capability":"review","selectedProvider":"p","selectedModel":"m",
                 "usage":{"uncachedInputTokens":6,"cachedInputTokens":4,"outputTokens":3},"chargedCredits":1,"correlationId":"x","finishReason":"stop"}
                """)
            : LoopbackServer.Events(
                """{"delta":"par","isFinal":false}""",
                """{"delta":"t","isFinal":false}""",
                """{"delta":"","isFinal":true,"usage":{"uncachedInputTokens":1,"cachedInputTokens":0,"outputTokens":2},"finishReason":"stop","selectedModel":"m"}"""));
        var provider = Gateway(server, "account-token");
        var request = Request();

        // Capability and MaxCompletionTokens must show up in the body as capability and
        // maxOutputTokens.
        var response = await provider.ExecuteAsync(new LlmExecutionRequest { Messages = request.Messages, Capability = "review", MaxCompletionTokens = 99 });
        var chunks = new List<LlmStreamChunk>();
        await foreach (var chunk in provider.ExecuteStreamAsync(Request(LlmResponseFormat.PlainText)))
        {
            chunks.Add(chunk);
        }

        Assert.Equal("/api/model-gateway/v1/generate", server.Requests[0].PathAndQuery);
        Assert.Equal("Bearer account-token", server.Requests[0].Headers["Authorization"]);
        var body = Body(server);
        Assert.Equal(("review", 99, true, false), (body.GetProperty("capability").GetString(), body.GetProperty("maxOutputTokens").GetInt32(),
            body.GetProperty("jsonResponse").GetBoolean(), body.GetProperty("stream").GetBoolean()));
        Assert.Equal("Say hi.", body.GetProperty("messages")[1].GetProperty("content").GetString());
        Assert.True(response.Payload.GetProperty("done").GetBoolean());
        // Prompt tokens are 6 uncached + 4 cached = 10, and the model comes from selectedModel.
        Assert.Equal((10, 3, 4, "m"), (response.PromptTokens, response.CompletionTokens, response.CachedPromptTokens, response.Model));
        Assert.Equal("/api/model-gateway/v1/stream", server.Requests[1].PathAndQuery);
        Assert.Equal("part", string.Concat(chunks.Select(chunk => chunk.Delta)));
        // The deltas "par", "t" and "" join to "part"; the total is 1 uncached + 0 cached + 2
        // output = 3.
        Assert.Equal((true, 3), (chunks[^1].IsFinal, chunks[^1].TotalTokens));
    }

    [Fact]
    public async Task Cloud_gateway_reports_exhausted_credits_and_an_unavailable_service()
    {
        using var broke = new LoopbackServer(_ => LoopbackServer.Json("""{"code":"insufficient_credits"}""", 402));
        using var down = new LoopbackServer(_ => LoopbackServer.Json("{}", 503));

        // 402 with insufficient_credits gets its own exception type; 503 becomes an
        // InvalidOperationException tagged ManagedServiceUnavailable.
        await Assert.ThrowsAsync<ManagedCreditsExhaustedException>(() => Gateway(broke, "t").ExecuteAsync(Request()));
        var unavailable = await Assert.ThrowsAsync<InvalidOperationException>(() => Gateway(down, "t").ExecuteAsync(Request()));

        Assert.Equal(ProviderFailureClassification.ManagedServiceUnavailable, unavailable.Data["FailureType"]);
    }
}
