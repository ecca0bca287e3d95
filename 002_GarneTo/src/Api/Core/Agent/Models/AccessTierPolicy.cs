/*
 * Picks an access tier from request flags: a BYOK key always gives Byok, otherwise only
 * authenticated paid callers get Paid, and everyone else gets Free.
 */
namespace GarneTo.Api.Core.Agent.Models;

public readonly record struct AccessTierRequest(
    bool HasByokKey,
    bool IsAuthenticated,
    bool IsPaid);

public static class AccessTierPolicy
{
    public static AccessTier Resolve(AccessTierRequest request)
    {
        if (request.HasByokKey) 
{
 return AccessTier.Byok;
}

        return request.IsAuthenticated && request.IsPaid ? AccessTier.Paid : AccessTier.Free;
    }
}
