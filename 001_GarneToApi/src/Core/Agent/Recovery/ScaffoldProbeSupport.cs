using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// What the run probes share: a free loopback port, waiting for a started API to answer, and
/// calling the contract's endpoints on it.
/// </summary>
internal static class ScaffoldProbeSupport
{
    internal static readonly string[] ExcludedFolders = ["node_modules", ".git", "dist", "build", "bin", "obj", ".garneto", ".misato"];

    internal static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>Workspace-relative paths of the files that match, outside installed and built folders.</summary>
    internal static IReadOnlyList<string> FindFiles(string workspaceRoot, Func<string, bool> match)
    {
        if (!Directory.Exists(workspaceRoot))
        {
            return Array.Empty<string>();
        }

        var root = Path.GetFullPath(workspaceRoot);
        return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(full => Path.GetRelativePath(root, full).Replace('\\', '/'))
            .Where(path => !path.Split('/').Any(segment => ExcludedFolders.Contains(segment, StringComparer.OrdinalIgnoreCase)))
            .Where(match)
            .OrderBy(path => path.Count(character => character == '/'))
            .ThenBy(path => path, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>Whether anything answers HTTP at the address: any status, even 404, means it is listening.</summary>
    internal static async Task<bool> AnswersAsync(HttpClient client, string address, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await client.GetAsync(address, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// Calls every contract endpoint that can be called without knowing a record's id. A route the
    /// API does not serve (404/405) or one that fails on the server (5xx) is a failure; a refusal
    /// (401/403) or a rejected body (400/422) shows the route exists and is guarded.
    /// </summary>
    internal static async Task<IReadOnlyList<ScaffoldRunFailure>> CheckEndpointsAsync(
        HttpClient client,
        string address,
        IReadOnlyList<ScaffoldApiEndpoint>? endpoints,
        Func<ScaffoldProgress, Task>? onProgress,
        CancellationToken cancellationToken)
    {
        var failures = new List<ScaffoldRunFailure>();
        foreach (var endpoint in endpoints ?? Array.Empty<ScaffoldApiEndpoint>())
        {
            if (endpoint.Path.Contains('{'))
            {
                continue;
            }

            var method = new HttpMethod(string.IsNullOrWhiteSpace(endpoint.Method) ? "GET" : endpoint.Method.Trim().ToUpperInvariant());
            using var request = new HttpRequestMessage(method, address.TrimEnd('/') + "/" + endpoint.Path.TrimStart('/'));
            if (method != HttpMethod.Get && method != HttpMethod.Delete)
            {
                request.Content = new StringContent(endpoint.VerificationJson ?? "{}", Encoding.UTF8, "application/json");
            }

            try
            {
                using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                var passed = status is not (404 or 405) && status < 500;
                if (onProgress is not null)
                {
                    await onProgress(ScaffoldProgress.Terminal($"{method} {endpoint.Path}", $"{method} {endpoint.Path} → {status}", passed)).ConfigureAwait(false);
                }

                if (!passed)
                {
                    var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    failures.Add(new ScaffoldRunFailure(
                        $"{method} {endpoint.Path} answered {status} {response.ReasonPhrase}",
                        string.IsNullOrWhiteSpace(body) ? Array.Empty<string>() : [body.Length > 2000 ? body[..2000] : body]));
                }
            }
            catch (HttpRequestException ex)
            {
                failures.Add(new ScaffoldRunFailure($"{method} {endpoint.Path} could not be called", [ex.Message]));
            }
        }

        return failures;
    }

    /// <summary>The last lines of a process's output, the part that names why it stopped.</summary>
    internal static IReadOnlyList<string> Tail(string output, int lines = 40)
        => output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).TakeLast(lines).ToArray();
}
