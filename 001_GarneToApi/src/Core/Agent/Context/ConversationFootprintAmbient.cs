using System;
using System.Threading;

namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// Ambient conversation key for the current async flow, so work running concurrently still
/// attributes its rows to the right conversation.
/// </summary>
public static class ConversationFootprintAmbient
{
    private static readonly AsyncLocal<string?> CurrentKey = new();

    /// <summary>
    /// Null when no scope is active; the null-forgiving operator does not guard this.
    /// </summary>
    public static string Key => CurrentKey.Value!;

    /// <summary>Set the ambient key for the current async flow; restores the prior value on Dispose.</summary>
    public static IDisposable Begin(string conversationKey)
    {
        var previous = CurrentKey.Value;
        // A blank or whitespace key keeps the outer conversation rather than clearing it, so
        // nested scopes without a key still attribute rows to the enclosing one.
        CurrentKey.Value = string.IsNullOrWhiteSpace(conversationKey) ? previous : conversationKey.Trim();
        return new Scope(previous);
    }

    private sealed class Scope : IDisposable
    {
        private bool _disposed;
        private readonly string? _previous;

        public Scope(string? previous) => _previous = previous;

        public void Dispose()
        {
            // Repeated Dispose calls restore only once, so a double dispose cannot overwrite a
            // value set by a later scope.
            if (_disposed) return;
            _disposed = true;
            CurrentKey.Value = _previous;
        }
    }
}
