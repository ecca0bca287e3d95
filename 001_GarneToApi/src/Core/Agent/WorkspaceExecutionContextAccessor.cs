/*
 * Keeps the current workspace root in an AsyncLocal, so each async flow sees its own value.
 * BeginScope sets a normalized root and returns a handle. Disposing that handle restores the root
 * that was set before, so disposing nested scopes in reverse order unwinds them.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class WorkspaceExecutionContextAccessor : IWorkspaceExecutionContextAccessor
{
    private readonly AsyncLocal<string?> _workspaceRoot = new();

    public string? CurrentWorkspaceRoot => _workspaceRoot.Value;

    public IDisposable BeginScope(string? workspaceRoot)
    {
        var previous = _workspaceRoot.Value;
        _workspaceRoot.Value = NormalizeWorkspaceRoot(workspaceRoot);
        return new Scope(this, previous);
    }

    /// <summary>
    /// A blank root becomes null. A path that GetFullPath rejects falls back to the trimmed input
    /// instead of throwing.
    /// </summary>
    private static string? NormalizeWorkspaceRoot(string? workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return null;
        }

        try
        {
            return Path.GetFullPath(workspaceRoot.Trim());
        }
        catch
        {
            return workspaceRoot.Trim();
        }
    }

    private sealed class Scope : IDisposable
    {
        private readonly WorkspaceExecutionContextAccessor _owner;
        private readonly string? _previous;
        private int _disposed;

        public Scope(WorkspaceExecutionContextAccessor owner, string? previous)
        {
            _owner = owner;
            _previous = previous;
        }

        public void Dispose()
        {
            // Exchange makes the restore run once, even if Dispose is called repeatedly.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            _owner._workspaceRoot.Value = _previous;
        }
    }
}
