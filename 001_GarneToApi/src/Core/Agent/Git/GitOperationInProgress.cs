/*
 * Which git operation, if any, is partway done; None is the default.
 */
namespace GarneTo.Api.Core.Agent.Git;

public enum GitOperationInProgress
{
    None,
    Merge,
    Rebase,
    CherryPick,
    Revert,
}
