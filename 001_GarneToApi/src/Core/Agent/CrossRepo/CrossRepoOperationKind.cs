/*
 * Operations for cross-repo work: status, fetch or pull.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.CrossRepo;

public enum CrossRepoOperationKind
{
    Status,
    Fetch,
    Pull,
}
