/*
 * Carries a dependency analysis's input (a root path and file contents keyed by path) and its
 * result (edges between files plus a role for each file path), with one shared empty result.
 */
namespace GarneTo.Api.Core.Agent;

public sealed record DependencyLanguageAnalysisContext(
    string RootPath,
    IReadOnlyDictionary<string, string> FilesByPath);

public sealed class DependencyLanguageAnalysis
{
    public DependencyLanguageAnalysis(
        IReadOnlyList<DependencyEdge> edges,
        IReadOnlyDictionary<string, DependencyFileRole> fileRoles)
    {
        // The given collections are stored by reference, so the caller's comparer and any later
        // changes carry through.
        Edges = edges;
        FileRoles = fileRoles;
    }

    public IReadOnlyList<DependencyEdge> Edges { get; }

    public IReadOnlyDictionary<string, DependencyFileRole> FileRoles { get; }

    /// <summary>
    /// One shared instance whose role lookup ignores path case.
    /// </summary>
    public static DependencyLanguageAnalysis Empty { get; } = new(
        Array.Empty<DependencyEdge>(),
        new Dictionary<string, DependencyFileRole>(StringComparer.OrdinalIgnoreCase));
}

public sealed record DependencyEdge(
    string DefinitionFile,
    string DependentFile,
    DependencyReasonKind ReasonKind,
    string Reason);
