namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Role taxonomy for BYOK. Maps canonical capability-routing
/// capability strings onto the five BYOK-slot roles:
/// understand / investigate / plan / write / review.
/// </summary>
public static class ByokRoleMap
{
    public const string Understand = "understand";
    public const string Investigate = "investigate";
    public const string Plan = "plan";
    public const string Write = "write";
    public const string Review = "review";

    /// <summary>
    /// Maps a capability string onto its slot role. Capabilities that
    /// have no dedicated slot fall back to the catch-all understand
    /// role.
    /// </summary>
    public static string Resolve(string? capability)
    {
        // Matching is case- and whitespace-insensitive, so " Planning " resolves to plan; null or
        // an unknown capability falls back to understand.
        return (capability?.Trim().ToLowerInvariant()) switch
        {
            // Cheap intent/fast chat lives in the understand slot.
            "intent_classification" or "fast_chat" => Understand,
            "investigation" => Investigate,
            "planning" => Plan,
            "code_generation" or "patch_generation"
                or "code_repair" or "json_repair" => Write,
            // Review/summary traffic goes to the review slot.
            "review" or "summary" => Review,
            // Everything else is generic chat traffic: understand slot.
            _ => Understand,
        };
    }
}
