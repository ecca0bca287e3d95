namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>CLI scenario plan: the claim, its steps, a timeout and the run mode
/// ("interactive" or "oneShot").</summary>
public sealed record CliScenarioPlan(
    string Claim,
    IReadOnlyList<CliScenarioStep> Steps,
    int TimeoutMs = 60_000,
    string Mode = "interactive")
{
    /// <summary>Interactive plans are always accepted; a oneShot plan must start with expectExit
    /// and follow it only with readOutput steps.</summary>
    internal bool HasValidInteractionOrder =>
        Mode == "interactive"
        || (Mode == "oneShot"
            && Steps.Count > 0
            && Steps[0].Action == "expectExit"
            && Steps.Skip(1).All(step => step.Action == "readOutput"));
}
