namespace PelvoRia.Interaction;

/// <summary>
/// How a pending action or change was settled: by the user, or already by the worker.
/// </summary>
public enum InteractionResult
{
    Approved,
    Denied,
    AlreadyDecided
}

/// <summary>
/// What --approve / --yes let the CLI approve without asking.
/// </summary>
public enum AutoApproval
{
    None,
    Edits,
    Commands,
    All
}

public enum ApprovalDisposition
{
    Ask,
    Approve,
    Deny
}
