/*
 * Exercises image generation end to end against a local HTTP server, then checks provider ordering
 * and the monthly budget with in-memory providers. The first test sends a prompt through the cloud
 * gateway provider into ImageGenerationService. It then hands the first returned image to
 * WorkspaceImageAssetWriter, which fetches the image URL and writes the file under a temporary
 * root. The second test runs two counting providers inside an ambient access-tier scope, so the
 * call counts show which providers were tried and which request was refused before reaching any of
 * them.
 */
using GarneTo.Api.Core.Agent.Media;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Tools.Media;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneToApi.Tests.Infrastructure;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace GarneToApi.Tests.Tools;

public class MediaTests
{
    [Fact]
    public async Task Generated_image_comes_from_the_cloud_gateway_and_is_saved_inside_the_workspace()
    {
        // Starts empty and is set once the server is listening. The handler lambda captures the
        // variable, so by the time a request arrives the image URL in the JSON reply carries the
        // server's real address.
        var baseUrl = "";
        // The gateway route answers with JSON that points at /files/logo, that route serves the
        // image bytes, and every other path gets a 404.
        using var server = new LoopbackServer(seen => seen.PathAndQuery switch
        {
            "/api/model-gateway/v1/images" => LoopbackServer.Json($$"""{"providerName":"cloud","succeeded":true,"images":[{"url":"{{baseUrl}}/files/logo"}]}"""),
            "/files/logo" => (200, "image/png", "png-bytes"),
            _ => (404, "text/plain", "")
        });
        baseUrl = server.BaseUrl;
        var gateway = new CloudGatewayImageGenerationProvider(new PlainHttpClientFactory(),
            new FixedMonitor<CloudGatewayOptions>(new() { Enabled = true, BaseUrl = server.BaseUrl }), new HttpContextAccessor());
        var service = new ImageGenerationService([gateway], new FixedMonitor<ImageGenerationOptions>(new()));
        var root = Directory.CreateTempSubdirectory("garneto-media-").FullName;

        var result = await service.GenerateAsync(new ImageGenerationRequest { Prompt = "a fox logo" });
        // The folder has backslashes and surrounding separators, and the name has spaces, a "../"
        // and punctuation. The test expects all of these to collapse to "assets/img/my-logo.png":
        // forward slashes, a lower-cased hyphenated name, and the dots, slash and "!" dropped.
        var saved = await new WorkspaceImageAssetWriter(new PlainHttpClientFactory())
            .SaveAsync(result.Images[0], root, "\\assets\\img\\", " ../My Logo! ");
        // A folder of "../outside" would land outside root, so the writer is expected to report
        // failure instead of writing.
        var escaped = await new WorkspaceImageAssetWriter(new PlainHttpClientFactory())
            .SaveAsync(result.Images[0], root, "../outside", "logo");

        Assert.True(result.Succeeded);
        // The prompt must show up in the body sent to the gateway, which proves the cloud provider
        // was actually called.
        Assert.Contains("a fox logo", server.Requests[0].Body);
        Assert.Equal("assets/img/my-logo.png", saved.RelativePath);
        Assert.True(File.Exists(Path.Combine(root, "assets", "img", "my-logo.png")));
        Assert.False(escaped.Succeeded);
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task Providers_are_tried_by_priority_and_a_tier_over_its_monthly_budget_is_refused_before_any_provider()
    {
        // The priorities also form the names, so these providers report as "fake10" and "fake20".
        var failing = new FakeProvider(10, succeeds: false);
        var working = new FakeProvider(20, succeeds: true);
        var options = new ImageGenerationOptions
        {
            CostPerImageCents = 4,
            Tiers = [new ImageGenerationTierOptions { Tier = AccessTier.Free, MonthlyBudgetCents = 5 }]
        };
        // The list is given as working then failing on purpose. The call counts show that failing
        // (priority 10) still ran first and working (priority 20) was tried after it, so order
        // comes from Priority, lower first, not from list position.
        var service = new ImageGenerationService([working, failing], new FixedMonitor<ImageGenerationOptions>(options));

        // Free tier budget is 5 cents at 4 cents per image. After one image costs 4, only 1 cent
        // is left, so the second request is refused, and the call counts stay at 1 each to show no
        // provider was asked.
        using (AccessTierAmbientContext.Begin(new ActiveRouting(AccessTier.Free)))
        {
            var first = await service.GenerateAsync(new ImageGenerationRequest { Prompt = "a fox" });
            var second = await service.GenerateAsync(new ImageGenerationRequest { Prompt = "a fox" });

            Assert.Equal(("fake20", true), (first.ProviderName, first.Succeeded));
            Assert.False(second.Succeeded);
            // IsEnabled follows the ambient tier: it is false while the Free tier is over budget
            // and true again once the scope is disposed.
            Assert.False(service.IsEnabled);
        }

        Assert.Equal((1, 1), (failing.Calls, working.Calls));
        Assert.True(service.IsEnabled);
    }

    /// <summary>
    /// Always available. Calls counts every GenerateAsync, and succeeds chooses between one image
    /// and an error "down" that leaves Succeeded at its default.
    /// </summary>
    private sealed class FakeProvider(int priority, bool succeeds) : IImageGenerationProvider
    {
        public int Calls { get; private set; }
        public string Name => "fake" + priority;
        public int Priority => priority;
        public bool IsAvailable => true;

        public Task<ImageGenerationResult> GenerateAsync(ImageGenerationRequest request, CancellationToken cancellationToken = default)
        {
            Calls++;
            return Task.FromResult(succeeds
                ? new ImageGenerationResult { ProviderName = Name, Succeeded = true, Images = [new GeneratedImage { Url = "http://127.0.0.1/x" }] }
                : new ImageGenerationResult { ProviderName = Name, Error = "down" });
        }
    }
}
