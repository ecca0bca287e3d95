using System.Net;
using System.Net.Sockets;

namespace GarneTo.Api.Core.Agent.Recovery.Ports;

/// <summary>A port is free when it can be bound on the loopback address.</summary>
public sealed class LoopbackScaffoldPortProbe : IScaffoldPortProbe
{
    public Task<bool> IsPairAvailableAsync(int frontend, int backend, CancellationToken cancellationToken = default)
        => Task.FromResult(frontend != backend && IsFree(frontend) && IsFree(backend));

    private static bool IsFree(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            listener.Start();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
        finally
        {
            // The listener is stopped on both paths, so the port is released again; the answer
            // holds only for that moment.
            listener.Stop();
        }
    }
}
