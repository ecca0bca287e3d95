/*
 * Migration operations: create, apply, roll back, or report status.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Migrations;

public enum MigrationOperationKind
{
    Create,
    Apply,
    Rollback,
    Status,
}
