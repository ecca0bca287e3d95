/*
 * Decides whether a tool is allowed in a mode, and lists the allowed groups.
 */
namespace GarneTo.Api.Core.Agent.Modes;

public interface IModeToolScopePolicy
{
    bool IsAllowed(string? mode, string toolName);

    IReadOnlySet<string> GetAllowedGroups(string? mode);
}
