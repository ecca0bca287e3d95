/*
 * Kebab-case identifiers for Sdlc gate checks, from repository and build state through sign-offs
 * to release and production approval; as consts, their values compile into callers.
 */
namespace GarneTo.Api.Core.Sdlc;

public static class SdlcChecks
{
    public const string RepositoryConnected = "repository-connected";
    public const string Builds = "builds";
    public const string TestsGreen = "tests-green";
    public const string HumanSignOff = "human-sign-off";
    public const string WorkItemsDone = "work-items-done";
    public const string SuitesGreenOnWorkingBranch = "suites-green-on-working-branch";
    /// <summary>
    /// The name says NoHighBugs while the value reads no-open-high-bugs.
    /// </summary>
    public const string NoHighBugs = "no-open-high-bugs";
    public const string EveryAcceptanceItemSigned = "every-acceptance-item-signed";
    public const string ReleasePipelineGreen = "release-pipeline-green";
    public const string ProductionApproval = "production-approval";
}
