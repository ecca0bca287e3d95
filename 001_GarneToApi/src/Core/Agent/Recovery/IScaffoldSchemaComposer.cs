using System.Diagnostics.CodeAnalysis;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Composes the entity schema a database-backed scaffold commits to before any stage
/// writes code: the model-authored set of entities the generated app holds,
/// the server's audit of that set against what its own design model requires, and —
/// where the audit fails — one model repair given the gaps shown.
/// </summary>
public interface IScaffoldSchemaComposer
{
    /// <summary>
    /// Composes and audits the schema for the objective. <paramref name="entityHints"/>
    /// carries a workspace's previously declared entities, so the schema composes with
    /// what exists rather than over it.
    /// </summary>
    Task<ScaffoldEntitySchema> ComposeAsync(
        string objective,
        IReadOnlyList<string> entityHints,
        CancellationToken cancellationToken = default);
}
