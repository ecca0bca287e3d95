/*
 * String constants naming the two implementation scales, small and large.
 */
namespace GarneTo.Api.Core.Agent.Models;

public static class ImplementationScales
{
    public const string Small = "small";
    public const string Large = "large";
}
