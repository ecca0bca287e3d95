/*
 * Searches a workspace root by token within a timeout given in milliseconds.
 */
namespace GarneTo.Api.Core.Agent;

public interface IScopeFileSearchFallbackResolver
{
    ScopeFileSearchFallbackResult SearchByToken(string token, string workspaceRootPath, int timeoutMs);
}
