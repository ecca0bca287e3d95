namespace GarneTo.Api.Core.Agent.Persistence;

/// <summary>
/// UserMessage is zero, and member order fixes the integer value of each kind.
/// </summary>
public enum ConversationEntryKind
{
    UserMessage,
    AssistantMessage,
    Event,
    TaskOutcome,  // What was decided, and how it ended — the run's verdict, at this moment.

    /// <summary>
    /// A summary of older conversation history.
    /// </summary>
    Summary,

    /// <summary>
    /// What the client holds for a turn.
    /// </summary>
    ClientEntry,

    /// <summary>
    /// A plain message and a run step, as the display projection reads them.
    /// </summary>
    Message,
    Step,
}
