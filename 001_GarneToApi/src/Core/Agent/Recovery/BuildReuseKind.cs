/*
 * Whether dependencies or a build were reused, or newly recorded.
 */
namespace GarneTo.Api.Core.Agent.Recovery;

public enum BuildReuseKind
{
    DependenciesReused,
    BuildReused,
    DependenciesRecorded,
    BuildRecorded,
}
