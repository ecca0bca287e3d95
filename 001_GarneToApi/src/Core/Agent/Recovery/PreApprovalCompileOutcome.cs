/*
 * Names four results of a compile check made before approval.
 */
namespace GarneTo.Api.Core.Agent.Recovery;

public enum PreApprovalCompileOutcome
{
    NotCheckable,
    Compiles,
    RepairedToCompile,
    DoesNotCompile,
}
