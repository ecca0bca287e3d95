using System.IO.Compression;

namespace GarneTo.Api.Core.Deployments;

/// <summary>A build output folder the agent considers publishable.</summary>
public sealed record StaticBuildCandidate(
    string AbsolutePath,
    string RelativePath,
    DateTimeOffset BuiltAt,
    int FileCount);

/// <summary>
/// Finds and bundles build output for static site deployment.
/// </summary>
public sealed class StaticBuildLocator(TimeProvider clock)
{
    /// <summary>Folders build tools use for their production output.</summary>
    private static readonly string[] CandidateDirectories =
    [
        "dist", "build", "out", "public", ".output/public", "_site", "wwwroot",
    ];

    /// <summary>Directories commonly holding the frontend of a full-stack repository.</summary>
    private static readonly string[] CandidateRoots =
        ["", "FrontEnd", "frontend", "client", "web", "app", "src"];

    /// <summary>What a static site is allowed to contain; anything else stays on the server.</summary>
    private static readonly HashSet<string> PublishableExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".html", ".htm", ".css", ".js", ".mjs", ".cjs", ".json", ".map", ".txt", ".xml",
            ".webmanifest", ".svg", ".png", ".jpg", ".jpeg", ".gif", ".webp", ".avif", ".ico",
            ".bmp", ".woff", ".woff2", ".ttf", ".otf", ".eot", ".wasm", ".mp4", ".webm", ".mp3",
            ".ogg", ".wav", ".pdf", ".csv", ".md",
        };

    /// <summary>
    /// Locates the build output to publish, if one has been built. The most recently
    /// built candidate wins; an output without an entry point is not publishable.
    /// </summary>
    public StaticBuildCandidate? Locate(string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
            return null;

        // Normalized once so the containment test below compares full paths of the same form.
        var root = Path.GetFullPath(workspaceRoot);
        StaticBuildCandidate? best = null;
        foreach (var subdirectory in CandidateRoots)
        {
            foreach (var buildDirectory in CandidateDirectories)
            {
                var relative = string.IsNullOrEmpty(subdirectory)
                    ? buildDirectory
                    : Path.Combine(subdirectory, buildDirectory);
                var candidatePath = Path.GetFullPath(Path.Combine(root, relative));
                // Drops any candidate that resolves outside the workspace; the prefix test ignores
                // case.
                if (!candidatePath.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    || !Directory.Exists(candidatePath))
                    continue;
                var entryPath = Path.Combine(candidatePath, "index.html");
                // An output folder without index.html has no entry point and is never chosen.
                if (!File.Exists(entryPath))
                    continue;
                var fileCount = Directory.EnumerateFiles(candidatePath, "*", SearchOption.AllDirectories).Count();
                // The build time comes from index.html's write time, not the folder's, since that
                // file is rewritten on each build.
                var builtAt = new DateTimeOffset(File.GetLastWriteTimeUtc(entryPath), TimeSpan.Zero);
                // Strictly newer wins, so on a tie the earlier combination in search order is
                // kept.
                if (best is null || builtAt > best.BuiltAt)
                    best = new StaticBuildCandidate(
                        candidatePath,
                        relative.Replace('\\', '/'),
                        builtAt,
                        fileCount);
            }
        }
        return best;
    }

    /// <summary>Bundles the candidate into a zip, skipping anything unpublishable.</summary>
    public StaticBundle CreateBundle(StaticBuildCandidate candidate, string bundlePath)
    {
        var omitted = new List<string>();
        var fileCount = 0;
        long totalBytes = 0;
        var directory = Path.GetDirectoryName(bundlePath);
        // A bare file name has no directory part, so nothing is created for it.
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

        // FileMode.Create overwrites an existing bundle at this path instead of appending to it.
        using (var output = new FileStream(bundlePath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
        {
            foreach (var filePath in Directory.EnumerateFiles(
                candidate.AbsolutePath,
                "*",
                SearchOption.AllDirectories))
            {
                var relativePath = Path.GetRelativePath(candidate.AbsolutePath, filePath)
                    .Replace('\\', '/');
                // Files without a publishable extension, including ones with no extension, are
                // listed as omitted instead of zipped.
                if (!PublishableExtensions.Contains(Path.GetExtension(filePath)))
                {
                    omitted.Add(relativePath);
                    continue;
                }
                archive.CreateEntryFromFile(filePath, relativePath, CompressionLevel.Optimal);
                // TotalBytes sums the uncompressed source sizes; the compressed size is read from
                // the finished zip below.
                totalBytes += new FileInfo(filePath).Length;
                fileCount++;
            }
        }

        // The archive is disposed before this point, so the zip length read here is final.
        return new StaticBundle(
            bundlePath,
            new FileInfo(bundlePath).Length,
            fileCount,
            totalBytes,
            omitted,
            clock.GetUtcNow());
    }
}
