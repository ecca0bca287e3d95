namespace GarneTo.Api.Core.Agent.Approval;

/// <summary>
/// Per-tool self-declaration of the risk categories it belongs to and whether it
/// is irreversible (optimal-autonomy §9.2–§9.3).
/// </summary>
public sealed record AgentToolDeclaration(
    string Tool,
    IReadOnlyList<ActionCategory> Categories,
    bool Irreversible,
    bool AlwaysAllowed,
    bool WorkspaceBounded = false);
