/*
 * Carries the output of one prompt composition: the mode, the rendered text, the sorted sections
 * behind it, one diagnostics entry per section and an optional token estimate.
 */
namespace GarneTo.Api.Core.Agent.Prompts;

public sealed record PromptCompositionResult
{
    public string Mode { get; init; } = string.Empty;

    public string PromptText { get; init; } = string.Empty;

    public IReadOnlyList<PromptSection> Sections { get; init; } = Array.Empty<PromptSection>();

    public IReadOnlyList<PromptSourceDiagnostics> Sources { get; init; } = Array.Empty<PromptSourceDiagnostics>();

    public int? EstimatedPromptTokens { get; init; }
}
