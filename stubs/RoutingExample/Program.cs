// README example for the model-routing library (002_GarneTo): routes one request through
// ModelExecutionRouter to the DeepSeek adapter and runs one search through ManagedWebSearchService
// with the GLM provider, both against the stand-in (stubs/StandIns, at STANDIN_URL).
// Usage: dotnet run --project stubs/RoutingExample -- "What is 19 plus 23?" "kestrel web server"
using System.Text.Json;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Cloud.ModelGateway.Execution;
using GarneTo.Cloud.ModelGateway.Providers;
using GarneTo.Cloud.ModelGateway.Providers.DeepSeek;
using GarneTo.Cloud.ModelGateway.Tools;
using GarneTo.Contracts.Cloud;
using Microsoft.Extensions.DependencyInjection;

var standIn = Environment.GetEnvironmentVariable("STANDIN_URL") ?? "http://127.0.0.1:5300";
var question = args.ElementAtOrDefault(0) ?? "What is 19 plus 23?";
var query = args.ElementAtOrDefault(1) ?? "kestrel web server";

var services = new ServiceCollection().AddHttpClient();
services.Configure<ModelProviderRegistryOptions>(o => o.Profiles.Add(
    new ModelProfile { Provider = "deepseek", ModelId = "deepseek-chat", Capabilities = [ModelCapability.Json] }));
services.Configure<CanonicalRoutingOptions>(o => o.DefaultChain.Add("deepseek-chat"));
services.Configure<ProviderRoutingStrategyOptions>(_ => { });
services.Configure<CloudDeepSeekOptions>(o => { o.BaseUrl = standIn + "/v1"; o.ApiKey = "example-key"; });
services.Configure<ManagedWebSearchOptions>(o => { o.Enabled = true; o.BaseUrl = standIn + "/api/paas/v4"; o.ApiKey = "example-key"; });
services.AddSingleton<ModelProviderRegistry>().AddSingleton<CanonicalModelRouter>().AddSingleton<ModelExecutionRouter>();
services.AddSingleton<ICloudModelProvider, CloudDeepSeekProvider>();
services.AddSingleton<IManagedWebSearchProvider, GlmManagedWebSearchProvider>().AddSingleton<ManagedWebSearchService>();
using var provider = services.BuildServiceProvider();

// One routed model call: the model answers the two numbers as JSON; the sum is computed here.
var execution = await provider.GetRequiredService<ModelExecutionRouter>().ExecuteAsync(
    new ModelGenerateRequest(ModelCapabilities.FastChat, [new ModelMessage("user", question)], "example-run", Guid.NewGuid().ToString("n")),
    AccessTier.Free);
if (!execution.Routed) { Console.WriteLine($"Not routed: {execution.RouteFailureReason}"); return 1; }
using var answer = JsonDocument.Parse(execution.Result!.Content);
var (a, b) = (answer.RootElement.GetProperty("a").GetInt32(), answer.RootElement.GetProperty("b").GetInt32());
Console.WriteLine($"{execution.SelectedProvider}/{execution.SelectedModel}: {a} + {b} = {a + b}");

// One managed web search.
var search = await provider.GetRequiredService<ManagedWebSearchService>().SearchAsync(query, maxResults: 3);
Console.WriteLine(search.Succeeded
    ? $"search '{query}' via {search.ProviderName}: {search.Items.Count} hit(s); first: {search.Items[0].Title} <{search.Items[0].Url}>"
    : $"search '{query}' failed: {search.Error}");
return search.Succeeded ? 0 : 1;
