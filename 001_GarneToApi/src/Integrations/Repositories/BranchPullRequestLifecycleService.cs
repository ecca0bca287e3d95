namespace GarneTo.Api.Integrations.Repositories;

/// <summary>Registered for the branch and pull-request lifecycle; nothing in the worker asks it anything yet.</summary>
public sealed class BranchPullRequestLifecycleService;
