/*
 * Holds settings for the "OptimizationPolicy" configuration section: switches for the policy and
 * its two bypasses, all on by default, and fixed token and millisecond savings figures for a
 * deterministic bypass and for scope, usage and impact caches.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class OptimizationPolicyOptions
{
    public const string SectionName = "OptimizationPolicy";

    public bool Enabled { get; set; } = true;
    public bool EnableDeterministicBypass { get; set; } = true;
    public bool EnablePatchEnginePreLlmBypass { get; set; } = true;
    public int DeterministicBypassTokenSavings { get; set; } = 2200;
    public int DeterministicBypassLatencySavingsMs { get; set; } = 1200;
    public int ScopeCacheLatencySavingsMs { get; set; } = 120;
    public int UsageCacheLatencySavingsMs { get; set; } = 240;
    public int ImpactCacheLatencySavingsMs { get; set; } = 180;
}
