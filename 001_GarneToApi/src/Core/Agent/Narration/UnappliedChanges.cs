using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Patching;
using GarneTo.Api.Core.Agent.Patching.Engine;

namespace GarneTo.Api.Core.Agent.Narration;

/// <summary>
/// The verdict's code changes, described for a response that applies nothing.
/// Proposals give whole-file-from-empty hunks, which read as "the file was
/// rewritten"; these keep the line location the proposal already carries and
/// show only the lines that actually differ.
/// </summary>
public static class UnappliedChanges
{
    /// <summary>
    /// At most this many changes are shown, even when the character budget allows more.
    /// </summary>
    private const int MaxRegions = 40;
    /// <summary>
    /// Budget for the combined Before and After text of the shown changes; the first change is
    /// always kept, however long.
    /// </summary>
    private const int MaxCharacters = 60000;

    /// <summary>One change per region of a proposal, its unchanged lines already cut away.</summary>
    public static IReadOnlyList<UnappliedChange> FromProposed(string workspaceRoot, IEnumerable<(string File, string Content)> files)
    {
        var changes = new List<UnappliedChange>();
        foreach (var (file, content) in files)
        {
            var inside = Inside(workspaceRoot, file);
            if (inside is null)
            {
                continue;
            }

            var (full, relative) = inside.Value;
            if (!File.Exists(full))
            {
                changes.Add(new UnappliedChange { File = relative, After = Normalize(content), NewFile = true });
                continue;
            }

            // The last argument is passed through to the engine unchanged; its meaning is defined
            // there.
            foreach (var region in PatchApplicationEngine.ChangedRegions(Read(full), content, 2))
            {
                // Kept lines on both sides tell where the change sits in the code; the rest is noise.
                changes.Add(new UnappliedChange
                {
                    File = relative,
                    StartLine = region.Start,
                    EndLine = region.Start + Math.Max(region.Count, 1) - 1,
                    Before = region.Context,
                    After = region.Changed,
                });
            }
        }

        return Bounded(changes);
    }

    /// <summary>One change per edit of a stored step, located where its text already stands.</summary>
    public static IReadOnlyList<UnappliedChange> FromEdits(string workspaceRoot, IEnumerable<(string File, string? OldText, string NewText)> edits)
    {
        var changes = new List<UnappliedChange>();
        foreach (var (file, oldText, newText) in edits)
        {
            var inside = Inside(workspaceRoot, file);
            if (inside is null)
            {
                continue;
            }

            var (full, relative) = inside.Value;
            var before = Normalize(oldText ?? string.Empty);
            var after = Normalize(newText ?? string.Empty);
            if (!File.Exists(full))
            {
                changes.Add(new UnappliedChange { File = relative, After = after, NewFile = true });
                continue;
            }

            var text = Read(full);
            // An empty old text matches at offset zero, so it is treated as unlocated rather than
            // as line 1.
            var offset = before.Length == 0 ? -1 : text.IndexOf(before, StringComparison.Ordinal);
            // Counting newlines before the match gives its 1-based line: two newlines ahead means
            // line 3.
            int? start = offset < 0 ? null : text.AsSpan(0, offset).Count('\n') + 1;
            changes.Add(new UnappliedChange
            {
                File = relative,
                StartLine = start,
                EndLine = start is { } s ? s + before.Count(c => c == '\n') : null,
                Before = before.Length == 0 ? null : before,
                After = after,
            });
        }

        return Bounded(changes);
    }

    /// <summary>One change per <see cref="ProposedChangeRegion"/>, with the lines it replaces read from the file.</summary>
    public static IReadOnlyList<UnappliedChange> FromLines(string workspaceRoot, IEnumerable<ProposedChangeRegion> regions)
    {
        var changes = new List<UnappliedChange>();
        foreach (var region in regions)
        {
            var inside = Inside(workspaceRoot, region.File);
            if (inside is null)
            {
                continue;
            }

            var (full, relative) = inside.Value;
            var after = Normalize(region.Replacement);
            if (!File.Exists(full))
            {
                changes.Add(new UnappliedChange { File = relative, After = after, NewFile = true });
                continue;
            }

            // Normalized text is split on '\n' alone; a trailing newline yields one extra empty
            // last element, which the bounds check counts as a line.
            var lines = Read(full).Split('\n');
            // A window that does not lie within the file cannot be compared; the replacement stands on its own.
            var located = region.StartLine >= 1 && region.EndLine >= region.StartLine && region.EndLine <= lines.Length;
            changes.Add(new UnappliedChange
            {
                File = relative,
                StartLine = located ? region.StartLine : null,
                EndLine = located ? region.EndLine : null,
                Before = located ? string.Join('\n', lines[(region.StartLine - 1)..region.EndLine]) : null,
                After = after,
            });
        }

        return Bounded(changes);
    }

    private static IReadOnlyList<UnappliedChange> Bounded(List<UnappliedChange> changes)
    {
        var kept = new List<UnappliedChange>();
        var characters = 0;
        foreach (var change in changes.Take(MaxRegions))
        {
            characters += (change.Before?.Length ?? 0) + change.After.Length;
            // The running total includes the change that crossed the budget, so that change is
            // dropped and every later one with it.
            if (kept.Count > 0 && characters > MaxCharacters)
            {
                break;
            }

            kept.Add(change);
        }

        return kept;
    }

    private static (string Full, string Relative)? Inside(string workspaceRoot, string path)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var root = Path.GetFullPath(workspaceRoot);
        // Forward slashes become the platform separator before combining; GetFullPath then
        // resolves any ".." segments.
        var full = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
        // The root is given a trailing separator so that a sibling such as "work2" does not pass
        // as being inside "work".
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        // Paths that resolve outside the root yield null and are skipped by every caller; the
        // relative path always uses forward slashes.
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? (full, Path.GetRelativePath(root, full).Replace('\\', '/')) : null;
    }

    private static string Read(string full) => Normalize(File.ReadAllText(full));
    /// <summary>
    /// Only CRLF is folded, so line counts and matches agree with text written with '\n' endings.
    /// </summary>
    private static string Normalize(string text) => text.Replace("\r\n", "\n", StringComparison.Ordinal);
}
