/*
 * Sizes of a change; Micro is listed last, so it does not sort below Tiny.
 */
namespace GarneTo.Api.Core.Agent.Patching.Planning;

public enum ChangeSize
{
    Tiny,
    Small,
    Medium,
    Large,
    FullRewrite,
    Micro,
}
