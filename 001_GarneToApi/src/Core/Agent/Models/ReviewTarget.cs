/*
 * Identifies what to review: a kind, an optional reference and a list of paths.
 */
namespace GarneTo.Api.Core.Agent.Models;

public sealed record ReviewTarget(
    string Kind,
    string? Ref,
    IReadOnlyList<string> Paths);
