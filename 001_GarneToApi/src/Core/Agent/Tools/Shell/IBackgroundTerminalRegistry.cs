namespace GarneTo.Api.Core.Agent.Tools.Shell;

/// <summary>Why an owned terminal ended, so terminal-wait reports the truth.</summary>
public enum BackgroundTerminationReason
{
    /// <summary>
    /// None means the terminal has not ended.
    /// </summary>
    None,
    Agent,
    User,
    TaskEnded,
    Swept
}

/// <summary>How a terminal-wait ended.</summary>
public enum BackgroundWaitOutcome
{
    /// <summary>
    /// The awaited pattern appeared while the terminal was running.
    /// </summary>
    Matched,
    Exited,
    ExitedWithoutMatch,
    TimedOut,
    Invalid
}
