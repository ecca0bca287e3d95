/*
 * Internal set of git operations that can be rehearsed; it has no None member.
 */
namespace GarneTo.Api.Core.Agent.Git;

internal enum GitRehearsalOperation
{
    Merge,
    Rebase,
    CherryPick,
    Revert,
}
