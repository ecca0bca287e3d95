/*
 * Classifies a path, optionally together with its content, into a WorkspaceDomain; Unknown is that
 * enum's zero value.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IWorkspaceDomainClassifier
{
    WorkspaceDomain Classify(string? path, string? content = null);
}

public enum WorkspaceDomain
{
    Unknown,
    Frontend,
    Backend,
    Database,
    Test,
    Configuration,
    Documentation,
    DevOps,
    Shared,
    Generated,
    Asset
}
