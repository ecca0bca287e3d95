/*
 * Checks a running frontend by driving a browser tool through five fixed steps for one task: open,
 * navigate to the app URL, capture a screenshot, read console logs, and read network errors. Each
 * step's observation is collected in that order. Success requires that the first three steps
 * succeeded and that no console or network errors were reported. RecoveryTriggered is always the
 * opposite of Succeeded.
 */
using GarneTo.Api.Core.Agent.Browser;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.VisualValidation;

public sealed record FrontendVisualValidationRequest(
    string TaskId,
    string AppUrl,
    string ExpectedBehavior,
    int MaxRepairAttempts = 1);

public sealed record FrontendVisualValidationResult(
    bool Succeeded,
    bool RecoveryTriggered,
    string Summary,
    string? ScreenshotArtifactId,
    IReadOnlyList<string> Observations);

public sealed class FrontendVisualValidationLoop
{
    private readonly IBrowserTool _browser;

    public FrontendVisualValidationLoop(IBrowserTool browser)
    {
        _browser = browser;
    }

    public async Task<FrontendVisualValidationResult> RunAsync(
        FrontendVisualValidationRequest request,
        CancellationToken cancellationToken = default)
    {
        // Observations are kept in step order (open, navigate, screenshot, console, network), one
        // entry for each step.
        var observations = new List<string>();

        // No step checks the result of an earlier one, so all five actions run even when opening
        // the browser fails.
        var open = await _browser.ExecuteAsync(
            new BrowserToolRequest(request.TaskId, BrowserToolAction.OpenBrowser),
            cancellationToken);
        observations.Add(open.Observation);

        var navigate = await _browser.ExecuteAsync(
            new BrowserToolRequest(request.TaskId, BrowserToolAction.Navigate, Url: request.AppUrl),
            cancellationToken);
        observations.Add(navigate.Observation);

        // The artifact id on the result comes from this step and may be null.
        var screenshot = await _browser.ExecuteAsync(
            new BrowserToolRequest(
                request.TaskId,
                BrowserToolAction.CaptureScreenshot,
                ArtifactName: "visual-validation.txt"),
            cancellationToken);
        observations.Add(screenshot.Observation);

        var console = await _browser.ExecuteAsync(
            new BrowserToolRequest(request.TaskId, BrowserToolAction.ReadConsoleLogs),
            cancellationToken);
        observations.Add(console.Observation);

        var network = await _browser.ExecuteAsync(
            new BrowserToolRequest(request.TaskId, BrowserToolAction.ReadNetworkErrors),
            cancellationToken);
        observations.Add(network.Observation);

        // Console and network errors are merged, with a null list treated as empty. Only the
        // errors count; whether the two read steps themselves succeeded is not checked.
        var errors = (console.ConsoleErrors ?? Array.Empty<string>())
            .Concat(network.NetworkErrors ?? Array.Empty<string>())
            .ToArray();

        // For example, if all three steps succeed but one console error is reported, Succeeded is
        // false and RecoveryTriggered is true.
        var succeeded = open.Succeeded &&
                        navigate.Succeeded &&
                        screenshot.Succeeded &&
                        errors.Length == 0;

        // ExpectedBehavior appears only in the summary of a successful run; the failure summary is
        // a fixed message.
        return new FrontendVisualValidationResult(
            succeeded,
            !succeeded,
            succeeded
                ? $"Visual validation completed for expected behavior: {request.ExpectedBehavior}"
                : "Visual validation found browser feedback that requires recovery.",
            screenshot.ScreenshotArtifactId,
            observations);
    }
}
