
/*
 * Builds string keys from a session and workspace root, with a second variant that also takes a
 * work item id.
 */
namespace GarneTo.Api.Core.Agent;

public interface ISessionContextKeyResolver
{
    string Resolve(string? sessionId, string? workspaceRoot);

    string ResolveWorkItemKey(string? sessionId, string? workspaceRoot, string? workItemId);
}
