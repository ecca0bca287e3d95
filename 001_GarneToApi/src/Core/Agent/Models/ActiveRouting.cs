#nullable enable

namespace GarneTo.Api.Core.Agent.Models;

/// <summary>
/// The resolved routing intent for a chat request. Carried by <see cref="AccessTierAmbientContext"/>
/// across async boundaries.
/// </summary>
public sealed record ActiveRouting(
    AccessTier Tier,
    RoutingMode Mode = RoutingMode.Cascade,
    string? FixedModelId = null,
    string? ByokProvider = null);

/// <summary>
/// Carries the current <see cref="ActiveRouting"/> across async boundaries without
/// threading it through every method signature.
/// </summary>
public static class AccessTierAmbientContext
{
    /// <summary>
    /// AsyncLocal flows the value into awaited continuations and child tasks but changes made
    /// inside them do not leak back to the caller.
    /// </summary>
    private static readonly AsyncLocal<ActiveRouting?> Slot = new();

    public static ActiveRouting? Current => Slot.Value;

    /// <summary>
    /// Always dispose the returned scope, in reverse order of Begin calls; nested scopes restore
    /// the outer routing, and disposing out of order restores the wrong value.
    /// </summary>
    public static IDisposable Begin(ActiveRouting routing)
    {
        var previous = Slot.Value;
        Slot.Value = routing;
        return new Scope(previous);
    }

    private sealed class Scope : IDisposable
    {
        private readonly ActiveRouting? _previous;

        public Scope(ActiveRouting? previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            // Restores the value captured at Begin, so an unscoped caller ends with Current null
            // again.
            Slot.Value = _previous;
        }
    }
}
