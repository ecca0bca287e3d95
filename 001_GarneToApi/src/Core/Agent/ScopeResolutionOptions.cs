/*
 * Mutable settings with defaults: index refresh on a miss on, PowerShell fallback off but on for
 * ambiguity, five candidates, 4000 ms search timeout.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class ScopeResolutionOptions
{
    public const string SectionName = "ScopeResolution";
    
    public bool EnableIndexRefreshOnNoMatch { get; set; } = true;
    
    public bool EnablePowerShellFallback { get; set; } = false;
    
    public bool EnablePowerShellFallbackOnAmbiguous { get; set; } = true;
    
    public int MaxAmbiguousCandidates { get; set; } = 5;
    
    public int PowerShellSearchTimeoutMs { get; set; } = 4000;
}
