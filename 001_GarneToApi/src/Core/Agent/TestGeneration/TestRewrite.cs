/*
 * Pairs a scenario test with a reason and run output; TriedChange defaults to null.
 */
namespace GarneTo.Api.Core.Agent.TestGeneration;

public sealed record TestRewrite(
    ScenarioTest Test,
    string Because,
    string RunOutput,
    string? TriedChange = null);
