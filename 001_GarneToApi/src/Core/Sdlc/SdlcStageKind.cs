/*
 * Stage kinds in declared order; Custom is zero and so the default value.
 */
namespace GarneTo.Api.Core.Sdlc;

public enum SdlcStageKind
{
    Custom,
    CreateProject,
    Repository,
    Design,
    Poc,
    Development,
    Qa,
    Uat,
    Release
}
