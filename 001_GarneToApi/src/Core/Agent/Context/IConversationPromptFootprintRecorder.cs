namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// Tracks the REAL context footprint of a conversation: the highest prompt-token
/// count ever reported for one of its turns. This is what measures context usage
/// against the model's window, instead of a prediction.
/// </summary>
public interface IConversationPromptFootprintRecorder
{
    /// <summary>
    /// The model's window size is passed with each reading, so usage can be measured against that
    /// model's limit.
    /// </summary>
    void Record(string conversationId, int promptTokens, int modelContextWindowTokens);

    /// <summary>
    /// Returns the highest prompt-token count recorded for the conversation, as the type summary
    /// describes.
    /// </summary>
    ConversationPromptFootprint Peak(string conversationId);

    /// <summary>
    /// Records the live in-run window reading separately from the peak.
    /// </summary>
    void RecordWindow(string conversationId, ContextWindowReading reading);

    /// <summary>The most recent live window reading.</summary>
    ContextWindowReading LatestWindow(string conversationId);

    /// <summary>
    /// Removes what is recorded for the conversation.
    /// </summary>
    void Delete(string conversationId);
}
