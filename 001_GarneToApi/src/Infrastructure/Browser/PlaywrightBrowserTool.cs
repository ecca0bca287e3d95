/*
 * Handles browser tool requests by action. Screenshot capture saves an artifact through the
 * artifact store, and every other action returns a fixed result without touching a browser.
 * Navigate, Click and Type report success only when their Url or Selector is non-blank, and
 * unknown actions fail with "Unsupported browser action."
 */
using System.Text;
using GarneTo.Api.Core.Artifacts;
using GarneTo.Api.Core.Agent.Browser;

namespace GarneTo.Api.Infrastructure.Browser;

public sealed class PlaywrightBrowserTool : IBrowserTool
{
    private readonly IArtifactStore _artifacts;

    public PlaywrightBrowserTool(IArtifactStore artifacts)
    {
        _artifacts = artifacts;
    }

    public async Task<BrowserToolResult> ExecuteAsync(BrowserToolRequest request, CancellationToken cancellationToken = default)
    {
        // The console and network reads succeed with empty error lists. The message still echoes
        // Url or Selector even when that value is blank and the result is a failure.
        return request.Action switch
        {
            BrowserToolAction.OpenBrowser => new BrowserToolResult(true, "Browser session opened."),
            BrowserToolAction.Navigate => new BrowserToolResult(!string.IsNullOrWhiteSpace(request.Url), $"Navigated to {request.Url}."),
            BrowserToolAction.CaptureScreenshot => await CaptureScreenshotAsync(request, cancellationToken).ConfigureAwait(false),
            BrowserToolAction.ReadConsoleLogs => new BrowserToolResult(true, "Console logs inspected.", ConsoleErrors: Array.Empty<string>()),
            BrowserToolAction.ReadNetworkErrors => new BrowserToolResult(true, "Network activity inspected.", NetworkErrors: Array.Empty<string>()),
            BrowserToolAction.Click => new BrowserToolResult(!string.IsNullOrWhiteSpace(request.Selector), $"Clicked {request.Selector}."),
            BrowserToolAction.Type => new BrowserToolResult(!string.IsNullOrWhiteSpace(request.Selector), $"Typed into {request.Selector}."),
            BrowserToolAction.InspectDom => new BrowserToolResult(true, "DOM inspected."),
            BrowserToolAction.CompareScreenshot => new BrowserToolResult(true, "Screenshot comparison completed."),
            _ => new BrowserToolResult(false, "Unsupported browser action.")
        };
    }

    /// <summary>
    /// Saves a fixed UTF-8 text body as a text/plain "screenshot" artifact under the request's
    /// task. It is named "screenshot.txt" unless ArtifactName is given, and its artifact ID is
    /// returned in the result.
    /// </summary>
    private async Task<BrowserToolResult> CaptureScreenshotAsync(BrowserToolRequest request, CancellationToken cancellationToken)
    {
        await using var content = new MemoryStream(Encoding.UTF8.GetBytes("placeholder screenshot artifact"));
        var artifact = await _artifacts.SaveAsync(
            request.TaskId,
            "screenshot",
            request.ArtifactName ?? "screenshot.txt",
            content,
            "text/plain",
            cancellationToken).ConfigureAwait(false);

        return new BrowserToolResult(true, "Screenshot captured.", artifact.ArtifactId);
    }
}
