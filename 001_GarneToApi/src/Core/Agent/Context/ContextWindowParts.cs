namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// Names the categories of context a conversation is made of, so
/// usage can be reported against each of them rather than as one undifferentiated number.
/// </summary>
public static class ContextWindowParts
{
    /// <summary>
    /// These lowercase strings are the keys that usage is reported under. Renaming one changes the
    /// key for every report that uses it.
    /// </summary>
    public const string System = "system";
    public const string Conversation = "conversation";
    public const string Files = "files";
    public const string Tools = "tools";
    public const string Workspace = "workspace";
    public const string Task = "task";
}
