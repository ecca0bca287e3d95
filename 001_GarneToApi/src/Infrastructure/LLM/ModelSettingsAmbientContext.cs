using System.Threading;
using GarneTo.Api.Contracts;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Request-scoped ambient context that carries the resolved per-agent model
/// assignment and overridden per-model output token ceilings down to the
/// provider layer (which has no access to the HTTP pipeline).
/// </summary>
public sealed record ActiveModelSettings(
    AgentModelSettings Settings,
    bool IsByok,
    string DefaultProviderId,
    string? WorkspaceRoot,
    IReadOnlyList<string>? TargetFiles,
    Action<IReadOnlyList<string>, string>? InstructionsApplied = null
);

public static class ModelSettingsAmbientContext
{
    private static readonly AsyncLocal<ActiveModelSettings?> Slot = new();

    public static ActiveModelSettings? Current => Slot.Value;

    public static IDisposable Begin(
        AgentModelSettings settings,
        bool isByok,
        string defaultProviderId,
        string? workspaceRoot = null,
        IReadOnlyList<string>? targetFiles = null,
        Action<IReadOnlyList<string>, string>? instructionsApplied = null)
    {
        // The prior value is captured so nested scopes restore the outer assignment rather than
        // clearing it.
        var previous = Slot.Value;
        // A null settings argument clears the slot for the scope's lifetime, and targetFiles is
        // stored as an empty list, never null.
        Slot.Value = settings is null
            ? null
            : new ActiveModelSettings(settings, isByok, defaultProviderId, workspaceRoot, targetFiles ?? [], instructionsApplied);
        return new Scope(previous);
    }

    /// <summary>
    /// Disposing restores the value seen at Begin; scopes must be disposed in reverse order or an
    /// outer value is overwritten.
    /// </summary>
    private sealed class Scope(ActiveModelSettings? previous) : IDisposable
    {
        public void Dispose() => Slot.Value = previous;
    }
}
