/*
 * Immutable record giving a root path, category list and optional general file name.
 */
namespace GarneTo.Api.Contracts.Models;

public sealed record ArtifactDestinationPolicy(
    string Root,
    IReadOnlyList<string> Categories,
    string? GeneralFile = null);
