namespace GarneTo.Api.Core.Agent.Patching.Planning;

/// <summary>
/// Unknown is listed last, so an unset value reads as LocalSingleTarget rather than Unknown.
/// </summary>
public enum ModifyBreadthClassification
{
    // One target, small change.
    LocalSingleTarget,

    // Many symbols, one explicit file.
    BroadWithinExplicitFile,

    // Breadth was requested but the prompt did not name a file.
    BroadAcrossWorkspace,

    // Nothing was decided about size or target count.
    Unknown,
}
