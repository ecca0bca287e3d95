/*
 * Describes a browser action requested for a task and its result: a success flag, observation
 * text, an optional screenshot artifact id and error lists.
 */
namespace GarneTo.Api.Core.Agent.Browser;

public sealed record BrowserToolRequest(
    string TaskId,
    BrowserToolAction Action,
    string? Url = null,
    string? Selector = null,
    string? Text = null,
    string? ArtifactName = null);

public sealed record BrowserToolResult(
    bool Succeeded,
    string Observation,
    string? ScreenshotArtifactId = null,
    IReadOnlyList<string>? ConsoleErrors = null,
    IReadOnlyList<string>? NetworkErrors = null);
