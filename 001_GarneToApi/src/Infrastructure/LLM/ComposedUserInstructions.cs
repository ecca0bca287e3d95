namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// The precomposed <c>&lt;user-instructions&gt;</c> block, the sources it was
/// composed from, and an optional note about what was set aside.
/// </summary>
public sealed record ComposedUserInstructions(
    string Block,
    IReadOnlyList<string> Sources,
    string? Detail);
