// Stand-in for the language model (and the web search the gateway uses). It answers:
//   - the cloud model gateway: POST /api/model-gateway/v1/generate and /stream (003 ModelGenerateRequest,
//     ModelGenerateResponse, ModelStreamChunk as server-sent events) and /web-search, for a token the
//     cloud stand-in issued;
//   - OpenAI-compatible chat: POST /chat/completions and /v1/chat/completions (streaming with
//     "stream": true), GET /models and /v1/models;
//   - Gemini: POST /v1beta/models/{model}:generateContent and :streamGenerateContent?alt=sse;
//   - GLM web search: POST /web_search and /api/paas/v4/web_search.
// Every reply comes from the rules file that the person running it writes (setting RulesFile, read
// again on every call). Rules are tried in order against the request; the first match answers. When
// no rule matches, the call gets an error: the stand-in never makes up a reply.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GarneTo.Contracts.Cloud;

namespace GarneTo.StandIns;

/// <summary>
/// One rule: every pattern given (regular expressions) must match. LastUser is tried on the last
/// user message, AnyMessage on each message, System on the system messages, Model on the model id,
/// Route on "gateway", "chat", "gemini" or "search". Reply may use $1 / ${name} from the LastUser
/// (else AnyMessage) match; Results answers a search.
/// </summary>
public sealed record Rule(
    string? Route = null,
    string? Model = null,
    string? LastUser = null,
    string? AnyMessage = null,
    string? System = null,
    string? Reply = null,
    JsonArray? Results = null);

public sealed record RulesFile(List<string>? Models, List<Rule>? Rules);

public sealed record Call(string Route, string? Model, IReadOnlyList<(string Role, string Text)> Messages);

public static class LanguageModelStandIn
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public static void Map(WebApplication app, string rulesPath)
    {
        var state = app.Services.GetRequiredService<CloudState>();
        RulesFile Load() => JsonSerializer.Deserialize<RulesFile>(File.ReadAllText(rulesPath), Web) ?? new(null, null);

        // ---- Cloud model gateway ----
        var gateway = app.MapGroup("/api/model-gateway/v1").AddEndpointFilter(async (context, next) =>
            state.Caller(context.HttpContext.Request) is null
                ? CloudStandIn.Error(401, "Sign in to GarneTo to use the model service.")
                : await next(context));
        gateway.MapPost("/generate", (ModelGenerateRequest request) =>
        {
            var call = new Call("gateway", request.Capability, request.Messages.Select(m => (m.Role, m.Content)).ToArray());
            if (Answer(Load(), call) is not (var reply, _)) return NoRule(call);
            return Results.Ok(new ModelGenerateResponse(reply, request.CloudRunId, Guid.NewGuid().ToString("n"), request.Capability,
                "stand-in", "stand-in", Usage(call, reply), 0, Guid.NewGuid().ToString("n"), "stop"));
        });
        gateway.MapPost("/stream", async (ModelGenerateRequest request, HttpResponse response) =>
        {
            var call = new Call("gateway", request.Capability, request.Messages.Select(m => (m.Role, m.Content)).ToArray());
            if (Answer(Load(), call) is not (var reply, _)) { await NoRule(call).ExecuteAsync(response.HttpContext); return; }
            var id = Guid.NewGuid().ToString("n");
            var chunks = Pieces(reply).Select(piece => new ModelStreamChunk(piece, false))
                .Append(new ModelStreamChunk("", true, Usage: Usage(call, reply), FinishReason: "stop",
                    SelectedProvider: "stand-in", SelectedModel: "stand-in", ModelCallId: id));
            await Events(response, chunks.Select(c => JsonSerializer.Serialize(c, Web)));
        });
        gateway.MapPost("/web-search", (WebSearchGatewayRequest request) =>
        {
            var call = new Call("search", null, [("user", request.Query)]);
            if (Answer(Load(), call) is not (_, var rule) || rule.Results is null) return NoRule(call);
            var items = rule.Results.Take(request.MaxResults)
                .Select(r => new WebSearchGatewayItem((string?)r?["title"] ?? "", (string?)r?["link"] ?? "", (string?)r?["content"] ?? "")).ToArray();
            return Results.Ok(new WebSearchGatewayResponse(request.Query, "stand-in", true, items));
        });

        // ---- OpenAI-compatible chat ----
        foreach (var prefix in new[] { "", "/v1" })
        {
            app.MapGet(prefix + "/models", () => Results.Ok(new
            {
                @object = "list",
                data = (Load().Models ?? []).Select(id => new { id, @object = "model", owned_by = "stand-in" }),
            }));
            // Unlike the OpenAI chat completions API, this endpoint checks no Authorization header
            // and reads only model, messages, stream and stream_options; image and other non-text
            // content parts are dropped from the text that rules match against.
            app.MapPost(prefix + "/chat/completions", async (HttpRequest request, HttpResponse response) =>
            {
                var body = (await JsonNode.ParseAsync(request.Body))!;
                var model = (string?)body["model"];
                var call = new Call("chat", model, body["messages"]!.AsArray()
                    .Select(m => ((string?)m!["role"] ?? "", OpenAiText(m["content"]))).ToArray());
                if (Answer(Load(), call) is not (var reply, _)) { await NoRule(call).ExecuteAsync(response.HttpContext); return; }
                var id = "chatcmpl-" + Guid.NewGuid().ToString("n");
                // These token counts come from Usage's four-characters-a-token estimate rather
                // than a real tokenizer, so they differ from what OpenAI would report for the same
                // text.
                var usage = Usage(call, reply);
                var usageJson = new { prompt_tokens = usage.UncachedInputTokens, completion_tokens = usage.OutputTokens, total_tokens = usage.UncachedInputTokens + usage.OutputTokens };
                if ((bool?)body["stream"] != true)
                {
                    await response.WriteAsJsonAsync(new
                    {
                        id, @object = "chat.completion", created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), model,
                        choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
                        usage = usageJson,
                    });
                    return;
                }
                // Streamed chunks split the reply every 16 characters and carry no created field
                // and no opening role delta, unlike OpenAI's chunks.
                var events = Pieces(reply).Select(piece => JsonSerializer.Serialize(new
                    {
                        id, @object = "chat.completion.chunk", model,
                        choices = new[] { new { index = 0, delta = new { content = piece }, finish_reason = (string?)null } },
                    }))
                    .Append(JsonSerializer.Serialize(new
                    {
                        id, @object = "chat.completion.chunk", model,
                        choices = new[] { new { index = 0, delta = new { content = "" }, finish_reason = (string?)"stop" } },
                    }));
                if ((bool?)body["stream_options"]?["include_usage"] == true)
                    events = events.Append(JsonSerializer.Serialize(new { id, @object = "chat.completion.chunk", model, choices = Array.Empty<object>(), usage = usageJson }));
                await Events(response, events.Append("[DONE]"));
            });
        }

        // ---- Gemini ----
        app.MapPost("/v1beta/models/{call}", async (string call, HttpRequest request, HttpResponse response) =>
        {
            var (model, method) = call.LastIndexOf(':') is var at and > 0 ? (call[..at], call[(at + 1)..]) : (call, "");
            if (method is not ("generateContent" or "streamGenerateContent")) { response.StatusCode = 404; return; }
            // Unlike the Gemini API, no API key is checked, fields other than systemInstruction
            // and contents are ignored, and the alt query parameter is never read:
            // streamGenerateContent always answers with server-sent events, where Gemini returns a
            // JSON array without alt=sse.
            var body = (await JsonNode.ParseAsync(request.Body))!;
            var messages = new List<(string, string)>();
            if (body["systemInstruction"]?["parts"] is JsonArray system)
                messages.Add(("system", string.Concat(system.Select(p => (string?)p?["text"]))));
            foreach (var content in body["contents"]?.AsArray() ?? [])
                messages.Add(((string?)content!["role"] == "model" ? "assistant" : "user",
                    string.Concat(content["parts"]!.AsArray().Select(p => (string?)p?["text"]))));
            var parsed = new Call("gemini", model, messages);
            if (Answer(Load(), parsed) is not (var reply, _)) { await NoRule(parsed).ExecuteAsync(response.HttpContext); return; }
            var usage = Usage(parsed, reply);
            object Candidate(string text, bool last) => new
            {
                candidates = new[] { new { content = new { role = "model", parts = new[] { new { text } } }, finishReason = last ? "STOP" : null, index = 0 } },
                usageMetadata = last
                    ? new { promptTokenCount = usage.UncachedInputTokens, candidatesTokenCount = usage.OutputTokens, totalTokenCount = usage.UncachedInputTokens + usage.OutputTokens }
                    : null,
                modelVersion = model,
            };
            if (method == "generateContent") { await response.WriteAsJsonAsync(Candidate(reply, true)); return; }
            var pieces = Pieces(reply).ToArray();
            await Events(response, pieces.Select((piece, i) => JsonSerializer.Serialize(Candidate(piece, i == pieces.Length - 1))));
        });

        // ---- GLM web search ----
        foreach (var path in new[] { "/web_search", "/api/paas/v4/web_search" })
        {
            app.MapPost(path, async (HttpRequest request) =>
            {
                var body = (await JsonNode.ParseAsync(request.Body))!;
                var call = new Call("search", (string?)body["search_engine"], [("user", (string?)body["search_query"] ?? "")]);
                if (Answer(Load(), call) is not (_, var rule) || rule.Results is null) return NoRule(call);
                var count = (int?)body["count"] ?? 10;
                return Results.Ok(new { id = Guid.NewGuid().ToString("n"), search_result = rule.Results.Take(count) });
            });
        }
    }

    /// <summary>The first rule whose patterns all match, with its reply (captures substituted).</summary>
    public static (string Reply, Rule Rule)? Answer(RulesFile file, Call call)
    {
        var lastUser = call.Messages.LastOrDefault(m => m.Role == "user").Text ?? "";
        var system = string.Join("\n", call.Messages.Where(m => m.Role == "system").Select(m => m.Text));
        foreach (var rule in file.Rules ?? [])
        {
            if (rule.Route is not null && !string.Equals(rule.Route, call.Route, StringComparison.OrdinalIgnoreCase)) continue;
            if (rule.Model is not null && !Regex.IsMatch(call.Model ?? "", rule.Model)) continue;
            if (rule.System is not null && !Regex.IsMatch(system, rule.System)) continue;
            Match? match = null;
            if (rule.LastUser is not null && !(match = Regex.Match(lastUser, rule.LastUser)).Success) continue;
            if (rule.AnyMessage is not null)
            {
                var any = call.Messages.Select(m => Regex.Match(m.Text, rule.AnyMessage)).FirstOrDefault(m => m.Success);
                if (any is null) continue;
                match ??= any;
            }
            var reply = rule.Reply ?? "";
            return (match is null ? reply : match.Result(reply), rule);
        }
        return null;
    }

    private static IResult NoRule(Call call) => Results.Json(new
    {
        error = new
        {
            code = "no_matching_rule",
            message = $"No rule in the stand-in's rules file matches this {call.Route} request " +
                      $"(model '{call.Model}', last user message '{Shorten(call.Messages.LastOrDefault(m => m.Role == "user").Text)}').",
        },
    }, statusCode: 422);

    private static string Shorten(string? text) => text is null ? "" : text.Length > 120 ? text[..120] + "..." : text;

    /// <summary>Token counts estimated at four characters a token.</summary>
    private static ModelUsage Usage(Call call, string reply) =>
        new(Math.Max(1, call.Messages.Sum(m => m.Text.Length) / 4), 0, Math.Max(1, reply.Length / 4));

    /// <summary>The reply in pieces of up to 16 characters, for streaming.</summary>
    private static IEnumerable<string> Pieces(string reply)
    {
        if (reply.Length == 0) yield return "";
        for (var i = 0; i < reply.Length; i += 16) yield return reply.Substring(i, Math.Min(16, reply.Length - i));
    }

    private static async Task Events(HttpResponse response, IEnumerable<string> data)
    {
        response.ContentType = "text/event-stream";
        foreach (var item in data)
        {
            await response.WriteAsync($"data: {item}\n\n", Encoding.UTF8);
            await response.Body.FlushAsync();
        }
    }

    private static string OpenAiText(JsonNode? content) => content switch
    {
        JsonValue value => (string?)value ?? "",
        JsonArray parts => string.Concat(parts.Where(p => (string?)p?["type"] == "text").Select(p => (string?)p?["text"])),
        _ => "",
    };
}
