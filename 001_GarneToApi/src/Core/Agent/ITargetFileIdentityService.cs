/*
 * Resolves one file identity from a root and a path, or resolves candidate targets with an
 * optional active editor path.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface ITargetFileIdentityService
{
    TargetFileIdentity Resolve(string? workspaceRoot, string? targetPath);

    TargetResolutionResult ResolveCandidates(string? workspaceRoot, string? targetPath, string? activeEditorPath = null);
}
