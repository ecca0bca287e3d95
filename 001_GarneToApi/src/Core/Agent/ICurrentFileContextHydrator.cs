using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Current-file authority: the file the developer was editing when the request was
/// sent joins the resolved context even when no explicit file name appears in the
/// message.
/// </summary>
public interface ICurrentFileContextHydrator
{
    /// <summary>True when the active file was hydrated as context; otherwise
    /// failureReason says why not.</summary>
    bool TryHydrate(
        string? workspaceRoot,
        string? targetPath,
        IReadOnlyList<string>? approvedScope,
        out CodeContextSection? section,
        out string? failureReason);
}
