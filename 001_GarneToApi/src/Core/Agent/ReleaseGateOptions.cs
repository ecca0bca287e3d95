/*
 * Release-gate settings under section name ReleaseGate: an on switch, fractional rate limits and
 * an unexpected-file-change cap defaulting to zero.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class ReleaseGateOptions
{
    public const string SectionName = "ReleaseGate";

    public bool Enabled { get; set; } = true;
    public double MinimumSuccessRate { get; set; } = 0.95;
    public double MaximumParserFailureRate { get; set; } = 0.01;
    public double MaximumRetryRate { get; set; } = 0.25;
    public int MaximumUnexpectedFileChanges { get; set; }
}
