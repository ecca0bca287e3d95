/*
 * Keeps an in-memory ledger of cents spent, keyed by access tier and UTC month. IsEnabled and
 * GenerateAsync both read it through RemainingCents, and only a successful generation adds to it
 * through Charge. The tier is read from the ambient access-tier context each time, so the caller's
 * context decides whose budget applies. Options are re-read from the monitor on every use, so a
 * changed cap or cost applies to the next call while recorded spending is kept.
 */
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Tools.Media;

namespace GarneTo.Api.Core.Agent.Media;

/// <summary>
/// Generates images on the available providers in priority order and returns the first
/// successful answer; when every provider fails, the last failure is returned. Each success is
/// charged against the current access tier's monthly budget, and a call that would pass the cap
/// is refused before any provider is asked.
/// </summary>
public sealed class ImageGenerationService
{
    private readonly IReadOnlyList<IImageGenerationProvider> _providers;
    private readonly IOptionsMonitor<ImageGenerationOptions> _options;
    private readonly ILogger<ImageGenerationService>? _logger;
    /// <summary>
    /// A new UTC month gives a new key, so each month's spending starts at zero; every read and
    /// write of this map happens under the lock on _gate.
    /// </summary>
    private readonly Dictionary<(AccessTier? Tier, int Year, int Month), int> _spentCents = new();
    private readonly object _gate = new();

    public ImageGenerationService(
        IEnumerable<IImageGenerationProvider> providers,
        IOptionsMonitor<ImageGenerationOptions> options,
        ILogger<ImageGenerationService>? logger = null)
    {
        // Lower Priority values are tried first.
        _providers = providers.OrderBy(provider => provider.Priority).ToArray();
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// With a cap in force, one image's cost must still fit, floored at one cent: with a cap of
    /// 500, 498 spent and a cost of 4, only 2 remain, so this is false.
    /// </summary>
    public bool IsEnabled =>
        _options.CurrentValue.Enabled
        && _providers.Any(provider => provider.IsAvailable)
        && (RemainingCents() is not { } remaining || remaining >= Math.Max(1, _options.CurrentValue.CostPerImageCents));

    public async Task<ImageGenerationResult> GenerateAsync(
        ImageGenerationRequest request,
        CancellationToken cancellationToken = default)
    {
        var options = _options.CurrentValue;
        if (!options.Enabled)
        {
            return Failed("Image generation is turned off.");
        }

        // A Count below 1 is billed as one image and a negative cost as zero: a cost of 4 with
        // Count 3 gives 12.
        var cost = Math.Max(0, options.CostPerImageCents) * Math.Max(1, request.Count);
        if (RemainingCents() is { } remaining && cost > remaining)
        {
            return Failed("The monthly image generation budget for this account is used up.");
        }

        ImageGenerationResult? last = null;
        foreach (var provider in _providers.Where(provider => provider.IsAvailable))
        {
            last = await provider.GenerateAsync(request, cancellationToken).ConfigureAwait(false);
            if (last.Succeeded)
            {
                // Billing uses the images returned, not the count asked for: two images at 4 cents
                // add 8.
                Charge(last.Images.Count * Math.Max(0, options.CostPerImageCents));
                return last;
            }

            _logger?.LogInformation("Image generation provider {Provider} failed: {Error}", provider.Name, last.Error);
        }

        return last ?? Failed("No image generation provider is available.");
    }

    /// <summary>What the current tier may still spend this month; null when it has no cap.</summary>
    private int? RemainingCents()
    {
        var tier = AccessTierAmbientContext.Current?.Tier;
        // Tier entries are not nullable, so a missing ambient context never matches and means no
        // cap; with duplicate entries for one tier the first wins.
        var budget = _options.CurrentValue.Tiers.FirstOrDefault(item => item.Tier == tier)?.MonthlyBudgetCents;
        if (budget is null)
        {
            return null;
        }

        lock (_gate)
        {
            return budget.Value - _spentCents.GetValueOrDefault(Key(tier));
        }
    }

    private void Charge(int cents)
    {
        var key = Key(AccessTierAmbientContext.Current?.Tier);
        lock (_gate)
        {
            _spentCents[key] = _spentCents.GetValueOrDefault(key) + cents;
        }
    }

    private static (AccessTier? Tier, int Year, int Month) Key(AccessTier? tier)
    {
        var now = DateTime.UtcNow;
        return (tier, now.Year, now.Month);
    }

    private static ImageGenerationResult Failed(string error) => new() { Succeeded = false, Error = error };
}
