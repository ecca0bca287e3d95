namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>
/// Immutable projection of a single scaffold template — its manifest
/// plus its template and files directories.
/// </summary>
public sealed record ScaffoldTemplate(
    ScaffoldTemplateManifest Manifest,
    string TemplateDirectory,
    string FilesDirectory);
