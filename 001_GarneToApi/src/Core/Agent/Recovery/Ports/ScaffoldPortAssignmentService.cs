using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Recovery.Ports;

/// <summary>
/// Gives each workspace's app its own frontend and backend ports, kept in the workspace
/// (<c>.garneto/ports.json</c>) so the same app keeps its ports from one run to the next.
/// </summary>
public sealed class ScaffoldPortAssignmentService(IScaffoldPortProbe probe) : IScaffoldPortAssignmentService
{
    private const int FrontendBase = 5173;
    private const int BackendBase = 5080;
    private const int Candidates = 200;

    public async Task<ScaffoldPortAssignment> EnsureAsync(
        string workspaceRoot,
        string frontendAdapter,
        string frontendRoot,
        CancellationToken cancellationToken = default,
        string? backendAdapter = null,
        string? backendRoot = null)
    {
        var path = Path.Combine(workspaceRoot, ".garneto", "ports.json");
        if (File.Exists(path))
        {
            try
            {
                var saved = JsonSerializer.Deserialize<ScaffoldPortAssignment>(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false));
                if (saved is { FrontendPort: > 0, BackendPort: > 0 })
                {
                    return saved;
                }
            }
            catch (JsonException)
            {
                // An unreadable record is replaced by a fresh assignment.
            }
        }

        for (var offset = 0; offset < Candidates; offset++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var assignment = new ScaffoldPortAssignment(FrontendBase + offset, BackendBase + offset);
            if (await probe.IsPairAvailableAsync(assignment.FrontendPort, assignment.BackendPort, cancellationToken).ConfigureAwait(false))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllTextAsync(path, JsonSerializer.Serialize(assignment), cancellationToken).ConfigureAwait(false);
                return assignment;
            }
        }

        throw new InvalidOperationException("No free port pair was found for the app.");
    }
}
