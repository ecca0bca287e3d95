
/*
 * Find returns the project owner of a conversation, which Mirror then takes with the log.
 */
namespace GarneTo.Api.Core.Agent.Persistence;

public interface IConversationMirror
{
    ProjectConversationOwner Find(string workspaceRoot, string conversationKey);

    void Mirror(IConversationLog log, string conversationKey, ProjectConversationOwner owner);
}
