/*
 * Resolves a target path to an absolute path and checks whether a path lies under a workspace
 * root; the root is optional for both.
 */
using Microsoft.Extensions.Options;

namespace GarneTo.Api.Core.Agent;

public interface IWorkspacePathResolver
{
    string ResolveAbsolutePath(
        string? targetPath,
        string? workspaceRoot = null);

    bool IsUnderWorkspaceRoot(
        string? absolutePath,
        string? workspaceRoot = null);
}
