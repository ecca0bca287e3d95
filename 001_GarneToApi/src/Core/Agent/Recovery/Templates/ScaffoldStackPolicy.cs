using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>
/// What the host is willing to let an auto-selected scaffold build on.
///
/// It is permissive by default: an unconfigured policy places no constraint.
/// </summary>
public sealed class ScaffoldStackPolicyOptions
{
    public const string SectionName = "ScaffoldStackPolicy";

    /// <summary>
    /// Port adapters whose templates the scaffolder may choose unprompted.
    ///
    /// Spellings are the <c>PortAdapter</c> ids from each manifest, compared case-insensitively;
    /// a manifest without one counts as "vite". An empty list filters nothing.
    /// </summary>
    public List<string> AutoSelectablePortAdapters { get; set; } = [];

    /// <summary>
    /// An empty list means no restriction, so an unconfigured policy allows every manifest.
    /// </summary>
    public bool RestrictsAnything => AutoSelectablePortAdapters.Count > 0;

    public bool AllowsAutoSelection(ScaffoldTemplateManifest? manifest)
    {
        if (manifest is null || !RestrictsAnything)
        {
            return true;
        }

        // A blank adapter counts as "vite", so a manifest without one is allowed only when "vite"
        // is listed; null entries in the list never match.
        var adapter = string.IsNullOrWhiteSpace(manifest.PortAdapter) ? "vite" : manifest.PortAdapter.Trim();
        return AutoSelectablePortAdapters.Any(allowed =>
            string.Equals(allowed?.Trim(), adapter, StringComparison.OrdinalIgnoreCase));
    }
}

public static class ScaffoldStackPolicy
{
    /// <summary>
    /// Narrows a candidate list to what the policy permits, without ever narrowing it to nothing:
    /// if every candidate is disallowed, the originals are returned unchanged.
    /// </summary>
    public static IReadOnlyList<ScaffoldTemplate> AutoSelectable(
        IReadOnlyList<ScaffoldTemplate> candidates,
        ScaffoldStackPolicyOptions? policy,
        ILogger? logger = null)
    {
        // With no candidates or no restriction, the input passes through; a null input becomes an
        // empty list.
        if (candidates is null || candidates.Count == 0 || policy is null || !policy.RestrictsAnything)
        {
            return candidates ?? Array.Empty<ScaffoldTemplate>();
        }

        var allowed = candidates.Where(template => policy.AllowsAutoSelection(template.Manifest)).ToArray();
        // Filtering never leaves nothing: if no candidate is allowed, all of them are returned.
        if (allowed.Length == 0)
        {
            logger?.LogInformation(
                "Stack policy would exclude every candidate for this request, so it is not applied — a vetted starter beats a stack preference. candidates={Count}",
                candidates.Count);
            return candidates;
        }

        // A log line is written only when the policy actually removed something.
        if (allowed.Length != candidates.Count)
        {
            logger?.LogInformation(
                "Stack policy narrowed template selection to {Allowed} of {Total} candidates (adapters: {Adapters}).",
                allowed.Length,
                candidates.Count,
                string.Join(", ", policy.AutoSelectablePortAdapters));
        }

        return allowed;
    }
}
