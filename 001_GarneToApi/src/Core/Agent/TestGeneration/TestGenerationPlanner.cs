/*
 * Plain records describing a planned test, the suspected defects it may flag, and a file given by
 * path and content.
 */
namespace GarneTo.Api.Core.Agent.TestGeneration;

public sealed record PlannedTest(
    string Path,
    bool Extends,
    IReadOnlyList<string> Covers,
    IReadOnlyList<string> Cases,
    IReadOnlyList<SuspectedDefect>? SuspectedDefects = null,
    IReadOnlyList<string>? ContextFiles = null)
{
    /// <summary>
    /// Optional null lists read as empty arrays here, so callers can enumerate without null checks.
    /// </summary>
    public IReadOnlyList<SuspectedDefect> Suspected => SuspectedDefects ?? Array.Empty<SuspectedDefect>();
    public IReadOnlyList<string> Context => ContextFiles ?? Array.Empty<string>();
}

public sealed record SuspectedDefect(string Case, string Data);
public sealed record PlannedFile(string Path, string Content);
