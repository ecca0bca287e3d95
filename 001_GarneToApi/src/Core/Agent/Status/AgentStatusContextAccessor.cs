/*
 * Holds the status publish context for the current asynchronous flow through AsyncLocal, so
 * concurrent requests each see their own value. Push installs a context and returns a scope whose
 * disposal restores the previous one, letting nested pushes unwind in reverse order.
 */
using System.Threading;

namespace GarneTo.Api.Core.Agent.Status;

public sealed class AgentStatusContextAccessor : IAgentStatusContextAccessor
{
    private readonly AsyncLocal<AgentStatusPublishContext?> _current = new();

    public AgentStatusPublishContext? Current => _current.Value;

    public IDisposable Push(AgentStatusPublishContext context)
    {
        var previous = _current.Value;
        _current.Value = context;
        return new RestoreScope(_current, previous);
    }

    private sealed class RestoreScope : IDisposable
    {
        private readonly AsyncLocal<AgentStatusPublishContext?> _slot;
        private readonly AgentStatusPublishContext? _previous;
        private bool _disposed;

        public RestoreScope(AsyncLocal<AgentStatusPublishContext?> slot, AgentStatusPublishContext? previous)
        {
            _slot = slot;
            _previous = previous;
        }

        public void Dispose()
        {
            // Disposing twice restores only once, so a repeated call cannot overwrite a context
            // pushed later.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _slot.Value = _previous;
        }
    }
}
