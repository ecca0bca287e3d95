/*
 * Settings for the "IntentRouting" section: direct answers are on by default for ExampleOnly and
 * Explain intents, with a minimum confidence of 0.85.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class IntentRoutingOptions
{
    public const string SectionName = "IntentRouting";

    public DirectAnswerRoutingOptions DirectAnswer { get; set; } = new();
}

public sealed class DirectAnswerRoutingOptions
{
    public bool Enabled { get; set; } = true;

    public string[] EligibleIntents { get; set; } = ["ExampleOnly", "Explain"];

    public double MinimumConfidence { get; set; } = 0.85;
}
