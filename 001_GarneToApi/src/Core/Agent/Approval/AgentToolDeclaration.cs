namespace GarneTo.Api.Core.Agent.Approval;

/// <summary>
/// Per-tool self-declaration of the risk categories it belongs to and whether it
/// is irreversible.
/// </summary>
public sealed record AgentToolDeclaration(
    string Tool,
    IReadOnlyList<ActionCategory> Categories,
    bool Irreversible,
    bool AlwaysAllowed,
    bool WorkspaceBounded = false);
