namespace GarneTo.Api.Core.Agent.Tools.Git;

/// <summary>
/// Grades git commands by side effect so each class can be gated differently.
/// </summary>
public enum GitOperationClass
{
    /// <summary>status, diff, log, rev-parse, etc.</summary>
    Read,

    /// <summary>commit, checkout, stage, etc.</summary>
    LocalMutate,

    /// <summary>push, fetch, pull</summary>
    Network,

    /// <summary>reset --hard, force checkout, reflog rewrite</summary>
    Destructive,

    /// <summary>in-place path violations, blocked subcommands</summary>
    Blocked
}
