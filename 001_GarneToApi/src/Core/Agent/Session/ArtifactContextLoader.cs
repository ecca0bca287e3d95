using GarneTo.Api.Core.Agent.Checkpoints;

namespace GarneTo.Api.Core.Agent.Session;

/// <summary>An artifact a work item produced or changed, and the checkpoint that last saw it.</summary>
public sealed class ArtifactLineageRecord
{
    public string ArtifactPath { get; init; } = string.Empty;
    public string? WorkItemId { get; init; }
    public string? ContentHash { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public string? SourceCheckpointId { get; init; }
}

/// <summary>
/// Loads the files a continuing session is working on: its active artifact targets, then the active
/// checkpoint's target. Paths outside the workspace are skipped; a file's text is attached only
/// when it is small enough.
/// </summary>
public sealed class ArtifactContextLoader
{
    public const int MaxArtifacts = 8;
    public const int MaxContentCharacters = 20_000;

    public IReadOnlyList<ArtifactContextEntry> LoadArtifactContexts(
        string? workspaceRoot,
        SessionContextRecord? sessionContext,
        InvestigationCheckpointRecord? activeCheckpoint)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return [];
        }

        var root = Path.GetFullPath(workspaceRoot);
        var targets = (sessionContext?.ActiveArtifactTargets ?? [])
            .Append(activeCheckpoint?.TargetPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxArtifacts);
        var entries = new List<ArtifactContextEntry>();
        foreach (var target in targets)
        {
            var fullPath = Path.GetFullPath(Path.Combine(root, target));
            if (!fullPath.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var file = new FileInfo(fullPath);
            if (!file.Exists)
            {
                entries.Add(new ArtifactContextEntry { Path = target, Exists = false });
                continue;
            }

            string? content = null;
            try
            {
                content = file.Length <= MaxContentCharacters ? File.ReadAllText(fullPath) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }

            entries.Add(new ArtifactContextEntry
            {
                Path = target,
                Exists = true,
                Content = content ?? string.Empty,
                ContentIncluded = content is not null,
                LastModified = file.LastWriteTimeUtc
            });
        }

        return entries;
    }
}
