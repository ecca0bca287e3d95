/*
 * Why an edit falls outside scope; None means there is no refusal.
 */
namespace GarneTo.Api.Core.Agent.Patching;

public enum ScopeRefusal
{
    None,
    OutsideApprovedScope,
    NotTheConcludedSite,
    OutsideWorkspaceRoot,
}
