using System.Text.Json;
using Microsoft.Extensions.Options;

namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>
/// Records one module stamped into the workspace; Entity, NavLabel and Route may be null.
/// </summary>
public sealed record ScaffoldAppliedModule(
    string Id,
    string Target,
    IReadOnlyList<string> Provides,
    IReadOnlyList<string> Replaces,
    string? Entity,
    string? NavLabel,
    string? Route);

public interface IScaffoldTemplateService
{
    Task<ScaffoldTemplateApplyResult> ApplyAsync(
        string templateId,
        string workspaceRoot,
        string appName,
        CancellationToken cancellationToken = default,
        IReadOnlyList<ScaffoldModuleRef>? overlayModules = null);

    Task<ScaffoldTemplateApplyResult> ApplyAsync(
        ScaffoldTemplate template,
        string workspaceRoot,
        string appName,
        CancellationToken cancellationToken = default,
        IReadOnlyList<ScaffoldModuleRef>? overlayModules = null)
    {
        // The default overload forwards only the manifest id, so the template object is looked up
        // again by id; edits to the passed instance that are not reflected under that id are not
        // applied.
        return ApplyAsync(template.Manifest.Id, workspaceRoot, appName, cancellationToken, overlayModules);
    }
}
