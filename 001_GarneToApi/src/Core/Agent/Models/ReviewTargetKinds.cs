/*
 * String constants naming what a review can target: working changes, a branch, commits, a pull
 * request, or paths.
 */
namespace GarneTo.Api.Core.Agent.Models;

public static class ReviewTargetKinds
{
    public const string WorkingChanges = "workingChanges";
    public const string Branch = "branch";
    public const string Commits = "commits";
    public const string PullRequest = "pullRequest";
    public const string Paths = "paths";
}
