/*
 * Kind of project; Unknown is member zero and thus the default value.
 */
namespace GarneTo.Api.Core.Agent.Workspace.Dependencies;

public enum ProjectKind
{
    Unknown,
    Backend,
    Test,
    Ui
}
