/*
 * Names four scaffold verification stages, from dependencies through to integration.
 */
namespace GarneTo.Api.Core.Agent.Recovery;

public enum ScaffoldVerificationStage
{
    Dependencies,
    Code,
    Style,
    Integration,
}
