/*
 * Rolls files back to their pre-run content, restoring only files whose current hash still matches
 * the agent's last write, and reports which were restored, which were skipped and what each
 * restored file held before.
 */
using GarneTo.Api.Core.Agent.Patching;

namespace GarneTo.Api.Core.Agent.Checkpoints;

public sealed record RunRollbackResult(IReadOnlyList<string> Restored, IReadOnlyList<string> Skipped)
{
    public IReadOnlyDictionary<string, string> Undone { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public static class RunRollback
{
    public static RunRollbackResult Restore(
        IReadOnlyList<CheckpointSnapshot> checkpointsOldestFirst,
        IContentHashService hash)
    {
        var restored = new List<string>();
        var undone = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var skipped = new List<string>();

        var paths = checkpointsOldestFirst
            .SelectMany(c => c.Files)
            .Select(file => file.Path)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var path in paths)
        {
            var snapshots = checkpointsOldestFirst
                .SelectMany(c => c.Files)
                .Where(file => string.Equals(file.Path, path, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // The newest snapshot that carries an agent-applied hash gives the expected current
            // content; paths with no such snapshot, or missing on disk, appear in neither list.
            var snapshot = snapshots.LastOrDefault(file => !string.IsNullOrWhiteSpace(file.AgentAppliedHash));
            if (snapshot is null || !File.Exists(path))
            {
                continue;
            }

            var current = File.ReadAllText(path);
            // A mismatch means the file changed after the agent wrote it, so it is skipped.
            if (!string.Equals(hash.Compute(current), snapshot.AgentAppliedHash, StringComparison.OrdinalIgnoreCase))
            {
                skipped.Add(path);
                continue;
            }

            // snapshots[0] is from the oldest checkpoint, so a path found in checkpoints 1 and 3
            // gets checkpoint 1's original.
            File.WriteAllText(path, snapshots[0].OriginalContent);
            restored.Add(path);
            undone[path] = current;
        }

        return new RunRollbackResult(restored, skipped) { Undone = undone };
    }
}
