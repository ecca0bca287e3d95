/*
 * String constants for test levels: unit, api and e2e.
 */
namespace GarneTo.Api.Core.Agent.Models;

public static class TestLevels
{
    public const string Unit = "unit";
    public const string Api = "api";
    public const string EndToEnd = "e2e";
}
