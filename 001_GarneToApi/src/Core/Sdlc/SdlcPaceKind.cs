/*
 * Pace of Sdlc work against plan; NotStarted is member zero, the default.
 */
namespace GarneTo.Api.Core.Sdlc;

public enum SdlcPaceKind
{
    NotStarted,
    OnPlan,
    Behind,
    Ahead
}
