namespace GarneTo.Api.Core.Agent.Patching.Engine;

/// <summary>
/// One exact search/replace edit against TargetPath, with optional lines around the search text
/// that help locate it when the search text alone is ambiguous.
/// </summary>
public sealed record LegacyModifyEdit
{
    public string TargetPath { get; init; } = string.Empty;

    public string Search { get; init; } = string.Empty;

    public string Replace { get; init; } = string.Empty;

    public string? BeforeContext { get; init; }

    public string? AfterContext { get; init; }
}
