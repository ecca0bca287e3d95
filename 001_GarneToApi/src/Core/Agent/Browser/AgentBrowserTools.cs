/*
 * Lists the browser operations an agent can name and declares one async tool that runs a
 * BrowserToolRequest and returns a BrowserToolResult, with an optional cancellation token.
 */
using System;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GarneTo.Api.Core.Agent.Browser;

public enum BrowserToolAction
{
    OpenBrowser,
    Navigate,
    CaptureScreenshot,
    ReadConsoleLogs,
    ReadNetworkErrors,
    Click,
    Type,
    InspectDom,
    CompareScreenshot
}

public interface IBrowserTool
{
    Task<BrowserToolResult> ExecuteAsync(
        BrowserToolRequest request,
        CancellationToken cancellationToken = default);
}
