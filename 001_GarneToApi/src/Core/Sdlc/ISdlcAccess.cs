/*
 * Reports, as a plain boolean, whether Sdlc access is available.
 */
namespace GarneTo.Api.Core.Sdlc;

public interface ISdlcAccess
{
    bool IsAvailable();
}
