using System.Security.Cryptography;
using System.Text.Json;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Recovery.Templates;

namespace GarneTo.Api.Core.Agent.Recovery;

public sealed partial class IncrementalScaffoldRunner
{
    /// <summary>
    /// Matching is by substring on the lower-cased path, so it is broad: "/api/", "seed" or "nginx"
    /// anywhere in a path, including a directory name, marks the file as integration.
    /// </summary>
    internal static bool IsIntegrationFile(string path)
    {
        // Backslashes become forward slashes first so "/api/", "/data/" and "/dockerfile" match
        // Windows-style paths too.
        var normalized = path.Replace('\\', '/');
        var lower = normalized.ToLowerInvariant();
        return lower.Contains("docker-compose")
            || lower.Contains("compose.y")
            || lower.EndsWith("dockerfile")
            || lower.Contains("/dockerfile")
            || lower.EndsWith("nginx.conf")
            || lower.Contains("nginx")
            || lower.EndsWith("program.cs")
            || lower.EndsWith("startup.cs")
            || lower.EndsWith("main.go")
            || lower.Contains("appsettings")
            || lower.EndsWith(".env")
            || lower.Contains("vite.config")
            || lower.Contains("/api/")
            || lower.Contains("api.ts")
            || lower.Contains("apiclient")
            || lower.Contains("tasksapi")
            || lower.Contains("/data/")
            || lower.Contains("dbcontext")
            || lower.Contains("seed")
            || lower.Contains("/models/")
            || lower.Contains("/entities/");
    }

    /// <summary>
    /// Both conditions must hold: only paths ending in ".cs", compared without regard to case, are
    /// passed on, so registration-like text in other file types never counts.
    /// </summary>
    internal static bool RegistersServices((string Path, string Content) file)
    {
        return file.Path.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)
            && ScaffoldCompletenessGuard.RegistersServices(file.Content);
    }

    /// <summary>
    /// What a piecemeal phase half commits AHEAD of its completed tree: the
    /// generation plus the progress events it produced on the way to
    /// validating (a malformed-output retry's notice must outlive the commit
    /// like every other note — the parallel preparation loses the single
    /// writer's stage-order interleaving, so it is replayed in the same
    /// monotonic order).
    /// </summary>
    private sealed record PreparedGeneration(
        ScaffoldFileEdit[] Edits,
        IReadOnlyList<ScaffoldProgress> Progress);
}
