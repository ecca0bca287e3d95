/*
 * Records, for diagnostics, one prompt source's type, path and mode scope, whether it was included
 * or trimmed, and a note.
 */
namespace GarneTo.Api.Core.Agent.Prompts;

public sealed record PromptSourceDiagnostics
{
    public string SourceType { get; init; } = string.Empty;

    public string SourcePath { get; init; } = string.Empty;

    public string ModeScope { get; init; } = string.Empty;

    public bool Included { get; init; }

    public bool Trimmed { get; init; }

    public string Note { get; init; } = string.Empty;
}
