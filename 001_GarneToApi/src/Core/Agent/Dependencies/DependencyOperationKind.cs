/*
 * Dependency operations: add, remove, upgrade, update all, or audit.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Dependencies;

public enum DependencyOperationKind
{
    Add,
    Remove,
    Upgrade,
    UpdateAll,
    Audit,
}
