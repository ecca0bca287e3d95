/*
 * Rolls back by task id. Overwriting user-modified files is off unless the caller passes true.
 */
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Observability;

namespace GarneTo.Api.Core.Agent.Checkpoints;

public interface IRollbackManager
{
    RollbackResult Rollback(string taskId, bool allowOverwriteUserModifiedFiles = false);
}
