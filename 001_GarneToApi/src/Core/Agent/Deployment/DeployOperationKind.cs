using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Deployment;

/// <summary>
/// Deploy is zero and therefore the default kind. Of these kinds, only Status is documented as
/// read-only.
/// </summary>
public enum DeployOperationKind
{
    /// <summary>Detect the context and deploy.</summary>
    Deploy,

    /// <summary>Build the artifact only — no push, no deploy.</summary>
    Build,

    /// <summary>Build and push the artifact to a registry.</summary>
    Push,

    /// <summary>Roll back to the previous release.</summary>
    Rollback,

    /// <summary>Inspect deployment state. Read-only.</summary>
    Status,
}
