namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// A runnable test generated from an objective's evidence, to be run through the project's Build/Test
/// PipelineAdapter as the DEFINITION OF DONE: the scenario is satisfied when this exact test passes.
/// </summary>
/// <param name="Why">Why this is a faithful scenario test (traceable to the user's described flow), not merely test code that runs.</param>
public sealed record ScenarioTest(
    string RelativePath,
    string Content,
    string Why,
    IReadOnlyList<string>? Exercises = null,
    bool PreExisting = false)
{
    /// <summary>The assertion that tells the reported behaviour apart; empty when none was named.</summary>
    public string DistinguishingAssertion { get; init; } = string.Empty;
}
