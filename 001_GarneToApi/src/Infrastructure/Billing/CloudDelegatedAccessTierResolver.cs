/*
 * Picks the caller's access tier for cloud-managed routing from three facts: BYOK use, whether a
 * user ID is present, and whether the current access token carries a paid plan claim.
 * AccessTierPolicy makes the final choice.
 */
using System.Linq;
using Microsoft.IdentityModel.JsonWebTokens;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM.Cloud;

namespace GarneTo.Api.Infrastructure.Billing;

public sealed class CloudDelegatedAccessTierResolver : IAccessTierResolver
{
    private readonly ICloudAccessTokenContext _accessTokenContext;

    public CloudDelegatedAccessTierResolver(ICloudAccessTokenContext accessTokenContext)
    {
        _accessTokenContext = accessTokenContext;
    }

    public Task<ActiveRouting> ResolveAsync(Guid? userId, bool isByok, string? byokProvider, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A BYOK request is never treated as paid, whatever the token says.
        var isPaid = !isByok && HasPaidPlanClaim(_accessTokenContext.CurrentAccessToken);
        var tier = AccessTierPolicy.Resolve(new AccessTierRequest(
            HasByokKey: isByok,
            IsAuthenticated: userId is not null,
            IsPaid: isPaid));

        return Task.FromResult(new ActiveRouting(
            Tier: tier,
            Mode: RoutingMode.CloudManaged,
            FixedModelId: null,
            ByokProvider: isByok ? byokProvider : null));
    }

    /// <summary>
    /// Reads only the "plan" claim. "pro" counts as paid, while "FREE", a blank value, a missing
    /// claim or an absent token do not.
    /// </summary>
    private static bool HasPaidPlanClaim(string? encodedToken)
    {
        if (string.IsNullOrWhiteSpace(encodedToken))
        {
            return false;
        }

        try
        {
            var token = new JsonWebToken(encodedToken);
            var planClaim = token.Claims.FirstOrDefault(claim => claim.Type == "plan")?.Value;
            return !string.IsNullOrWhiteSpace(planClaim) &&
                   !string.Equals(planClaim, "free", StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            // An ArgumentException while parsing the token is treated as no paid plan.
            return false;
        }
    }
}
