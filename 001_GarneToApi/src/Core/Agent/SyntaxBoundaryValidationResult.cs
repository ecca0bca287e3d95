/*
 * Reports whether a syntax-boundary check passed, with an optional reason that defaults to null.
 */
namespace GarneTo.Api.Core.Agent;

public sealed record SyntaxBoundaryValidationResult(
    bool IsValid,
    string? Reason = null);
