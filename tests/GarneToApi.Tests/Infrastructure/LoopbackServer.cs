/*
 * Test HTTP server on loopback, used by the gate and provider tests. The constructor finds a free
 * port, starts an HttpListener on it, and runs a background loop that takes each request, records
 * it in Requests, then answers with the status, content type and body returned by the reply
 * function. Json and Events build reply tuples; Events formats each item as a server-sent event.
 * PlainHttpClientFactory and FixedMonitor supply plain clients and fixed options to the classes
 * under test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Options;

namespace GarneToApi.Tests.Infrastructure;

/// <summary>A one-route-per-test HTTP listener on 127.0.0.1 that records what it was sent.</summary>
internal sealed class LoopbackServer : IDisposable
{
    /// <summary>
    /// One received request: method, path with query, headers and the body read as UTF-8.
    /// </summary>
    public sealed record Seen(string Method, string PathAndQuery, WebHeaderCollection Headers, string Body);

    private readonly HttpListener _listener;
    /// <summary>
    /// Called once per request, after the request has been recorded.
    /// </summary>
    private readonly Func<Seen, (int Status, string ContentType, string Body)> _reply;
    public List<Seen> Requests { get; } = new();

    public LoopbackServer(Func<Seen, (int Status, string ContentType, string Body)> reply)
    {
        _reply = reply;
        // A free port can be taken by another test between the probe and the start: try another one.
        for (var attempt = 1; ; attempt++)
        {
            // Port 0 lets the OS pick a free port; the probe is stopped again so the HttpListener
            // can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            try
            {
                _listener.Start();
                break;
            }
            catch (HttpListenerException) when (attempt < 5)
            {
            }
        }

        // The serve loop runs in the background; the constructor does not wait for it.
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public static (int, string, string) Json(string body, int status = 200) => (status, "application/json", body);

    /// <summary>
    /// Each item becomes "data: item" followed by a blank line, e.g. Events("a", "b") gives "data:
    /// a\n\ndata: b\n\n".
    /// </summary>
    public static (int, string, string) Events(params string[] data)
        => (200, "text/event-stream", string.Concat(data.Select(item => $"data: {item}\n\n")));

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // Throws once Dispose closes the listener, which ends the loop.
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var seen = new Seen(
                context.Request.HttpMethod,
                context.Request.Url!.PathAndQuery,
                (WebHeaderCollection)context.Request.Headers,
                await reader.ReadToEndAsync());
            // The loop runs on a pool thread while tests read Requests, so additions are locked.
            lock (Requests)
            {
                Requests.Add(seen);
            }

            var (status, contentType, body) = _reply(seen);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

internal sealed class PlainHttpClientFactory : IHttpClientFactory
{
    /// <summary>
    /// Returns a new HttpClient on every call and ignores the name.
    /// </summary>
    public HttpClient CreateClient(string name) => new();
}

/// <summary>
/// Always returns the one value given and never reports a change.
/// </summary>
internal sealed class FixedMonitor<T>(T value) : IOptionsMonitor<T>
{
    public T CurrentValue => value;

    public T Get(string? name) => value;

    public IDisposable? OnChange(Action<T, string?> listener) => null;
}
