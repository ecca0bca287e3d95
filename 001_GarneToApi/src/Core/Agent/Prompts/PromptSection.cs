/*
 * Describes one part of a composed prompt: its heading and text, where it came from, and how it is
 * ordered and sized.
 */
namespace GarneTo.Api.Core.Agent.Prompts;

public sealed record PromptSection
{
    public string Key { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string Content { get; init; } = string.Empty;

    public PromptSectionKind Kind { get; init; }

    /// <summary>
    /// Lower values are placed earlier when sections are sorted for rendering.
    /// </summary>
    public int Priority { get; init; }

    public string? SourcePath { get; init; }

    public string? ModeScope { get; init; }

    public int? EstimatedTokens { get; init; }
}
