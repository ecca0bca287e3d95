using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using GarneTo.Cloud.ModelGateway.Providers;
using GarneTo.Cloud.ModelGateway.Providers.DeepSeek;
using GarneTo.Cloud.ModelGateway.Providers.Gemini;
using GarneTo.Contracts.Cloud;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneTo.Tests.Routing;

public sealed class CloudModelProviderTests
{
    /// <summary>
    /// Each call builds its own container. The HTTP client factory is registered before the test's
    /// own configuration.
    /// </summary>
    private static T Provider<T>(Action<IServiceCollection> configure) where T : class
    {
        var services = new ServiceCollection().AddHttpClient();
        configure(services);
        services.AddSingleton<T>();
        return services.BuildServiceProvider().GetRequiredService<T>();
    }

    [Fact]
    public async Task DeepSeek_streams_deltas_then_usage_and_tags_account_failures()
    {
        // A reasoning delta, content in two pieces, then usage in a chunk with empty choices, then
        // the [DONE] marker.
        using var server = new LoopbackModelServer(
            "data: {\"choices\":[{\"delta\":{\"reasoning_content\":\"hm\"}}]}\n\n" +
            "data: {\"choices\":[{\"delta\":{\"content\":\"Hel\"}}]}\n\n" +
            "data: {\"choices\":[{\"delta\":{\"content\":\"lo\"},\"finish_reason\":\"stop\"}]}\n\n" +
            "data: {\"choices\":[],\"usage\":{\"prompt_tokens\":4,\"completion_tokens\":2,\"total_tokens\":6,\"prompt_cache_hit_tokens\":1}}\n\n" +
            "data: [DONE]\n\n",
            "text/event-stream");
        var provider = Provider<CloudDeepSeekProvider>(s => s.Configure<CloudDeepSeekOptions>(o =>
        {
            o.BaseUrl = server.BaseUrl;
            o.ApiKey = "ds-key";
            // With the thinking parameter on, the call's High reasoning level is sent as
            // thinking.effort "high".
            o.ThinkingParameter.Enabled = true;
        }));

        var chunks = new List<CloudModelStreamChunk>();
        await foreach (var chunk in provider.ExecuteStreamAsync(new CloudModelCall("deepseek-pro", [new ModelMessage("user", "hi")], Reasoning: CloudReasoningLevel.High)))
            chunks.Add(chunk);

        // The reasoning-only chunk adds nothing to the concatenated content.
        Assert.Equal("Hello", string.Concat(chunks.Select(c => c.Delta)));
        Assert.Equal("hm", chunks[0].ReasoningDelta);
        var final = chunks[^1];
        Assert.True(final.IsFinal);
        // The final chunk carries the usage, together with the finish reason that arrived one
        // chunk earlier.
        Assert.Equal((6L, 1L, "stop"), (final.TotalTokens, final.CachedPromptTokens, final.FinishReason));
        Assert.Equal("Bearer ds-key", server.Headers!["Authorization"]);
        var body = server.Body!.RootElement;
        Assert.True(body.GetProperty("stream").GetBoolean());
        // json_object is requested even though the call does not ask for it.
        Assert.Equal("json_object", body.GetProperty("response_format").GetProperty("type").GetString());
        Assert.Equal("high", body.GetProperty("thinking").GetProperty("effort").GetString());

        // The same server now answers the next request with a 402 and an error body.
        server.Reply("{\"error\":{\"message\":\"Insufficient Balance\"}}", status: 402);
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            provider.ExecuteAsync(new CloudModelCall("deepseek-pro", [new ModelMessage("user", "hi")])));
        Assert.True(ManagedServiceUnavailable.IsAccountFailure(failure));
    }

    [Fact]
    public async Task Gemini_sends_generateContent_and_reads_the_candidate()
    {
        // The part flagged thought must stay out of Content but set ReasoningContentPresent.
        using var server = new LoopbackModelServer("""
            {"candidates":[{"content":{"role":"model","parts":[{"text":"thinking","thought":true},{"text":"{\"ok\":true}"}]},"finishReason":"STOP"}],
             "usageMetadata":{"promptTokenCount":12,"candidatesTokenCount":5,"totalTokenCount":17}}
            """);
        var provider = Provider<CloudGeminiProvider>(s => s.Configure<CloudGeminiOptions>(o =>
        {
            o.BaseUrl = server.BaseUrl;
            o.ApiKey = "gm-key";
        }));

        var result = await provider.ExecuteAsync(new CloudModelCall(
            "gemini-flash",
            [
                new ModelMessage("system", "Answer in JSON."),
                new ModelMessage("user", "Is this a cat?", [new ModelImagePart("image/png", "iVBORw0KGgo=")]),
            ],
            MaxOutputTokens: 256,
            Reasoning: CloudReasoningLevel.Low));

        Assert.Equal("{\"ok\":true}", result.Content);
        Assert.Equal((12L, 5L, 17L, "STOP"), (result.PromptTokens, result.CompletionTokens, result.TotalTokens, result.FinishReason));
        Assert.True(result.ReasoningContentPresent);
        // The model id gains a "-latest" suffix in the request path.
        Assert.Equal("/v1beta/models/gemini-flash-latest:generateContent", server.Path);
        Assert.Equal("gm-key", server.Headers!["x-goog-api-key"]);
        var body = server.Body!.RootElement;
        // The system message goes to systemInstruction, so contents[0] is the user message.
        Assert.Equal("Answer in JSON.", body.GetProperty("systemInstruction").GetProperty("parts")[0].GetProperty("text").GetString());
        var parts = body.GetProperty("contents")[0].GetProperty("parts");
        Assert.Equal("Is this a cat?", parts[0].GetProperty("text").GetString());
        Assert.Equal("image/png", parts[1].GetProperty("inline_data").GetProperty("mime_type").GetString());
        var config = body.GetProperty("generationConfig");
        Assert.Equal(256, config.GetProperty("maxOutputTokens").GetInt32());
        // Low reasoning is sent as a 512-token thinking budget.
        Assert.Equal(512, config.GetProperty("thinkingConfig").GetProperty("thinkingBudget").GetInt32());
        Assert.Equal("application/json", config.GetProperty("responseMimeType").GetString());
    }
}

/// <summary>A loopback HTTP listener for one test: answers every request with the set reply and keeps the last request.</summary>
internal sealed class LoopbackModelServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private string _reply;
    private string _contentType;
    private int _status = 200;

    public LoopbackModelServer(string reply, string contentType = "application/json")
    {
        _reply = reply;
        _contentType = contentType;
        // Binding port 0 lets the OS pick a free port, which is released for HttpListener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener prefixes must end with "/".
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // Serving runs in the background until Dispose closes the listener.
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }
    public string? Path { get; private set; }
    public Dictionary<string, string>? Headers { get; private set; }
    public JsonDocument? Body { get; private set; }

    /// <summary>
    /// Takes effect from the next request on.
    /// </summary>
    public void Reply(string reply, int status = 200, string contentType = "application/json") =>
        (_reply, _status, _contentType) = (reply, status, contentType);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                var text = await reader.ReadToEndAsync();
                // An empty body, such as a GET, leaves Body null.
                Body = text.Length > 0 ? JsonDocument.Parse(text) : null;
            }
            Path = context.Request.Url!.AbsolutePath;
            // Case-insensitive so that tests can look up "Authorization" in any casing.
            Headers = context.Request.Headers.AllKeys.ToDictionary(k => k!, k => context.Request.Headers[k]!, StringComparer.OrdinalIgnoreCase);
            var bytes = Encoding.UTF8.GetBytes(_reply);
            context.Response.StatusCode = _status;
            context.Response.ContentType = _contentType;
            await context.Response.OutputStream.WriteAsync(bytes);
            // The whole reply is written at once, so a stream body reaches the client as a single
            // write.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
