/*
 * Guesses which deployment platform a workspace uses from the names of marker files in it. The
 * path overload gathers file names from the root and from a fixed list of subdirectories into a
 * case-insensitive set, then hands that set to the set overload. That overload checks markers in a
 * fixed priority order and returns the first hit, or Unknown. Only names are compared, so a marker
 * counts the same at the root as in a scanned subdirectory.
 */
namespace GarneTo.Api.Core.Agent.Deployment;

public static class DeployTargetDetector
{
    /// <summary>Detect the deploy target by looking for marker files in <paramref name="workspaceRoot"/>.</summary>
    public static DeployTarget Detect(string workspaceRoot)
    {
        // A blank or missing path yields Unknown without touching the file system.
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot)) return DeployTarget.Unknown;
        // The ignore-case comparer makes the Contains checks below match "procfile" or
        // "DOCKERFILE"; a caller passing its own set to the other overload gets that set's
        // comparer instead.
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in EnumerateMarkers(workspaceRoot)) present.Add(name);
        return Detect(present);
    }

    /// <summary>Detect from an already-collected set of file names (testable).</summary>
    public static DeployTarget Detect(ISet<string> presentFiles)
    {
        // Order is priority: a workspace holding both fly.toml and a Dockerfile resolves to Fly,
        // and Docker is checked last as the most generic marker.
        if (presentFiles.Contains("fly.toml")) return DeployTarget.Fly;
        if (presentFiles.Contains("vercel.json") || presentFiles.Contains(".vercel")) return DeployTarget.Vercel;
        if (presentFiles.Contains("netlify.toml")) return DeployTarget.Netlify;
        if (presentFiles.Contains("railway.json") || presentFiles.Contains("railway.toml")) return DeployTarget.Railway;
        if (presentFiles.Contains("Procfile") || presentFiles.Contains("app.json")) return DeployTarget.Heroku;
        if (presentFiles.Contains("serverless.yml") || presentFiles.Contains("serverless.yaml")) return DeployTarget.Serverless;
        if (presentFiles.Contains("Pulumi.yaml") || presentFiles.Contains("Pulumi.yml")) return DeployTarget.Pulumi;
        // Any file ending in .tf counts, matched case-insensitively regardless of the set's
        // comparer.
        if (presentFiles.Any(f => f.EndsWith(".tf", StringComparison.OrdinalIgnoreCase))) return DeployTarget.Terraform;
        if (presentFiles.Contains("Chart.yaml")) return DeployTarget.Helm;
        if (presentFiles.Contains("kustomization.yaml") || presentFiles.Contains("kustomization.yml")) return DeployTarget.Kubernetes;
        if (presentFiles.Contains("docker-compose.yml") || presentFiles.Contains("docker-compose.yaml")
            || presentFiles.Contains("compose.yml") || presentFiles.Contains("compose.yaml")) return DeployTarget.Compose;
        // Also accepts variants such as Dockerfile.prod.
        if (presentFiles.Contains("Dockerfile") || presentFiles.Any(f => f.StartsWith("Dockerfile.", StringComparison.OrdinalIgnoreCase))) return DeployTarget.Docker;
        return DeployTarget.Unknown;
    }

    private static IEnumerable<string> EnumerateMarkers(string workspaceRoot)
    {
        foreach (var f in SafeFiles(workspaceRoot)) yield return Path.GetFileName(f);
        // Each subdirectory is scanned one level deep only; files in deeper folders are not seen.
        foreach (var sub in new[] { "k8s", "kubernetes", "deploy", "charts", "infra", "terraform", ".vercel" })
        {
            var dir = Path.Combine(workspaceRoot, sub);
            // .vercel is a directory, so its existence is reported as the marker name itself
            // instead of listing its files.
            if (sub == ".vercel") { if (Directory.Exists(dir)) yield return ".vercel"; continue; }
            if (!Directory.Exists(dir)) continue;
            foreach (var f in SafeFiles(dir)) yield return Path.GetFileName(f);
        }
    }

    /// <summary>
    /// Exceptions thrown by the enumeration call are swallowed and become an empty sequence, so an
    /// unreadable directory contributes no markers.
    /// </summary>
    private static IEnumerable<string> SafeFiles(string dir)
    {
        try { return Directory.EnumerateFiles(dir); }
        catch { return Array.Empty<string>(); }
    }
}
