namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// Reconciles the conversation entries a client holds with the stored
/// conversation.
/// </summary>
public interface IConversationClientReconciler
{
    /// <summary>
    /// Only the key and the client entries are required. Session, workspace and title are optional
    /// and default to null.
    /// </summary>
    void Reconcile(
        string conversationKey,
        IReadOnlyList<ConversationClientEntry> clientEntries,
        string? sessionId = null,
        string? workspaceRoot = null,
        string? title = null);
}
