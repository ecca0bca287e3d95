/*
 * Checks that a Compose workspace actually comes up and answers. It picks the first Compose file
 * present, starts the stack under a project name derived from the workspace path, and polls
 * container status until nothing is still starting. It then rejects a stack with failed
 * containers, finds a published port that answers HTTP (preferring one that serves the contract)
 * and runs the endpoint checks against it. Every docker call goes through the injected command
 * runner as a BuildCheck. The finally block takes the project down whatever the outcome.
 */
using System.Text.RegularExpressions;
using GarneTo.Api.Core.Agent.Recovery.Templates;
using GarneTo.Api.Core.Agent.Usage;
using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Starts a workspace that ships a Compose file the way it ships: `docker compose up --build` under
/// its own project name, waits for its services to run (and be healthy where they say how),
/// calls the contract's endpoints on the published port that serves them, and takes it all down
/// again. A workspace without a Compose file is not its stack.
/// </summary>
public sealed class DockerComposeRunProbe : IScaffoldRunProbe
{
    /// <summary>
    /// Checked in this order; the first file that exists in the workspace root is used.
    /// </summary>
    private static readonly string[] ComposeFiles = ["docker-compose.yml", "docker-compose.yaml", "compose.yml", "compose.yaml"];
    private static readonly Regex PublishedPort = new(@"(?:0\.0\.0\.0|127\.0\.0\.1|\[::\]|::|localhost):(\d+)->", RegexOptions.Compiled);
    /// <summary>
    /// How long the status loop keeps polling before the containers are judged as they stand.
    /// </summary>
    private static readonly TimeSpan SettleTimeout = TimeSpan.FromSeconds(90);

    private readonly IBuildCommandRunner _commands;
    private readonly IScaffoldToolAvailability _tools;
    private readonly ILogger<DockerComposeRunProbe>? _logger;

    public DockerComposeRunProbe(IBuildCommandRunner? commands = null, IScaffoldToolAvailability? tools = null, ILogger<DockerComposeRunProbe>? logger = null)
    {
        // Default collaborators are created only when none are injected.
        _commands = commands ?? new ProcessBuildCommandRunner(TimeSpan.FromMinutes(15));
        _tools = tools ?? new PathScaffoldToolAvailability();
        _logger = logger;
    }

    public async Task<ScaffoldRunReport> ProbeAsync(string workspaceRoot, CancellationToken cancellationToken = default,
        Func<ScaffoldProgress, Task>? onProgress = null, IReadOnlyList<ScaffoldApiEndpoint>? contractEndpoints = null)
    {
        var composeFile = ComposeFiles.FirstOrDefault(name => File.Exists(Path.Combine(workspaceRoot, name)));
        if (composeFile is null)
        {
            return ScaffoldRunReport.NotApplicable();
        }

        if (!_tools.IsAvailable("docker"))
        {
            return ScaffoldRunReport.ToolUnavailable("Docker");
        }

        // The same full workspace path always hashes to the same 12 hex characters. This way up,
        // ps, logs and down all address one project, and another workspace gets its own.
        var project = "garneto-probe-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(workspaceRoot))))[..12].ToLowerInvariant();
        // Every docker call below shares this prefix, so all of them target the same file and
        // project.
        var compose = $"compose -f {composeFile} -p {project}";
        try
        {
            if (onProgress is not null)
            {
                await onProgress(ScaffoldProgress.Build("Starting the app's containers with Docker Compose…")).ConfigureAwait(false);
            }

            // With -d the command returns once the containers are started, and the settle loop
            // below does the waiting.
            var up = await DockerAsync(workspaceRoot, compose + " up -d --build", "Start with Docker Compose", cancellationToken).ConfigureAwait(false);
            // Executed being false means docker could not be run at all, which is reported the
            // same way as a missing tool.
            if (!up.Executed)
            {
                return ScaffoldRunReport.ToolUnavailable("Docker");
            }

            if (up.ExitCode != 0)
            {
                return ScaffoldRunReport.WithFailures([new ScaffoldRunFailure(
                    "The containers did not start (docker compose up failed)",
                    ScaffoldProbeSupport.Tail(up.Stdout + "\n" + up.Stderr))]);
            }

            // Services settle: every one running, none still starting its health check.
            string status = string.Empty;
            var deadline = DateTime.UtcNow + SettleTimeout;
            while (true)
            {
                var ps = await DockerAsync(workspaceRoot, compose + " ps -a", "Container status", cancellationToken).ConfigureAwait(false);
                status = ps.Stdout;
                // Any line that is still starting, created or restarting keeps the loop going;
                // "Created" is matched with case.
                var settling = status.Contains("starting", StringComparison.OrdinalIgnoreCase)
                    || status.Contains("Created", StringComparison.Ordinal)
                    || status.Contains("Restarting", StringComparison.OrdinalIgnoreCase);
                // Once the deadline passes, the last status read is judged as it stands.
                if (!settling || DateTime.UtcNow >= deadline)
                {
                    break;
                }

                await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
            }

            // Skip(1) drops the header row. Because ps -a also lists stopped containers, "Exited
            // (1)" is caught as broken while "Exited (0)" is not.
            var broken = status.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Skip(1)
                .Where(line => line.Contains("unhealthy", StringComparison.OrdinalIgnoreCase)
                    || (line.Contains("Exited", StringComparison.Ordinal) && !line.Contains("Exited (0)", StringComparison.Ordinal))
                    || line.Contains("Restarting", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (broken.Length > 0)
            {
                // Logs are fetched only when something failed, and only the last 40 lines of each
                // service.
                var logs = await DockerAsync(workspaceRoot, compose + " logs --tail 40", "Container logs", cancellationToken).ConfigureAwait(false);
                return ScaffoldRunReport.WithFailures([new ScaffoldRunFailure(
                    $"{broken.Length} container{(broken.Length == 1 ? " is" : "s are")} not running: {string.Join("; ", broken)}",
                    ScaffoldProbeSupport.Tail(logs.Stdout + "\n" + logs.Stderr))]);
            }

            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // The API is the published port that serves the contract's routes; a port that only
            // answers (a static front end) is the fallback.
            var answering = new List<string>();
            // Distinct ensures a port bound on both IPv4 and IPv6 is probed once.
            foreach (var port in PublishedPort.Matches(status).Select(match => match.Groups[1].Value).Distinct())
            {
                var candidate = "http://127.0.0.1:" + port;
                if (await ScaffoldProbeSupport.AnswersAsync(client, candidate, cancellationToken).ConfigureAwait(false))
                {
                    answering.Add(candidate);
                }
            }

            string? address = null;
            // Candidates keep the order of the status output, and the first one that serves the
            // contract wins.
            foreach (var candidate in answering)
            {
                if (await ServesContractAsync(client, candidate, contractEndpoints, cancellationToken).ConfigureAwait(false))
                {
                    address = candidate;
                    break;
                }
            }

            // When no port serves the contract, or there is no callable GET route to test, the
            // first answering port is used.
            address ??= answering.FirstOrDefault();
            if (address is null)
            {
                // When no port answers, the run fails only if there are contract endpoints to
                // call; without them there is nothing to check.
                return contractEndpoints is { Count: > 0 }
                    ? ScaffoldRunReport.WithFailures([new ScaffoldRunFailure("No published port of the running containers answers HTTP", ScaffoldProbeSupport.Tail(status))])
                    : ScaffoldRunReport.Success();
            }

            var failures = await ScaffoldProbeSupport.CheckEndpointsAsync(client, address, contractEndpoints, onProgress, cancellationToken).ConfigureAwait(false);
            return ScaffoldRunReport.WithFailures(failures, address);
        }
        finally
        {
            try
            {
                // CancellationToken.None lets the teardown run even after the probe was cancelled.
                // -v also removes the project's volumes.
                await DockerAsync(workspaceRoot, compose + " down -v --remove-orphans", "Stop the containers", CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed teardown is logged, not thrown, so it cannot replace the probe's result
                // or its exception.
                _logger?.LogWarning(ex, "Docker Compose probe could not take its containers down. project={Project}", project);
            }
        }
    }

    private static async Task<bool> ServesContractAsync(HttpClient client, string address, IReadOnlyList<ScaffoldApiEndpoint>? endpoints, CancellationToken cancellationToken)
    {
        // Only a GET route without parameters can be called as is: "/items" qualifies,
        // "/items/{id}" does not.
        var probe = endpoints?.FirstOrDefault(endpoint => string.Equals(endpoint.Method, "GET", StringComparison.OrdinalIgnoreCase) && !endpoint.Path.Contains('{'));
        if (probe is null)
        {
            return false;
        }

        try
        {
            using var response = await client.GetAsync(address + "/" + probe.Path.TrimStart('/'), cancellationToken).ConfigureAwait(false);
            // Any status except 404 counts, so a 401 or a 500 still shows the route exists on this
            // port.
            return (int)response.StatusCode is not 404;
        }
        catch (HttpRequestException)
        {
            // A port that refuses the request does not serve the contract.
            return false;
        }
    }

    /// <summary>
    /// Each docker call runs in the workspace root (empty relative directory) with a 15-minute
    /// limit, installs nothing and blocks nothing.
    /// </summary>
    private Task<BuildCommandOutcome> DockerAsync(string workspaceRoot, string arguments, string label, CancellationToken cancellationToken)
        => _commands.RunAsync(
            new BuildCheck(label, "docker", arguments, string.Empty, false, false, ScaffoldCheckComponent.Project, TimeSpan.FromMinutes(15), Phase: RunPhase.Build),
            workspaceRoot,
            cancellationToken);
}
