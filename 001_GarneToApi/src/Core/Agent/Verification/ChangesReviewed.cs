using System.Collections.Generic;
using System.Linq;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// Presents the changes a run applied so that a review sees all of them, not
/// only the latest step.
/// </summary>
public static class ChangesReviewed
{
    /// <param name="earlier">changes applied on an earlier step of this run</param>
    /// <param name="latest">the change that made the suite pass, if any</param>
    /// <summary>
    /// The changes under review: what was applied earlier in the run followed by
    /// what the latest step applied, in application order. Null when there is
    /// nothing on disk to review.
    /// </summary>
    public static string? Compose(
        IReadOnlyList<(string Path, string Diff)> earlier,
        IReadOnlyList<(string Path, string Diff)> latest)
    {
        // Without a non-empty latest change there is nothing to review, so earlier changes alone
        // never produce a review text and the result is null.
        var current = Describe(latest);
        if (string.IsNullOrWhiteSpace(current))
        {
            return null;
        }

        var prior = Describe(earlier);
        if (string.IsNullOrWhiteSpace(prior))
        {
            // With no earlier changes the output is just the latest change, with no section
            // headings.
            return current;
        }

        return "Changes already applied earlier in this run (they are on disk now):\n\n"
            + prior + "\n\nThe latest change, applied on top of them:\n\n" + current;
    }

    /// <summary>
    /// Every path the run changed, the latest step's paths first, without repeats.
    /// A path edited in two steps is reported once: the gates that act on these
    /// paths run against current content, so the step that touched it last is
    /// the one they judge.
    /// </summary>
    public static IReadOnlyList<string> ChangedPaths(
        IReadOnlyList<(string Path, string Diff)> earlier,
        IReadOnlyList<(string Path, string Diff)> latest)
    {
        // Latest comes first so Distinct keeps the latest step's entry. Paths are compared
        // ignoring case, so "A.cs" and "a.cs" count as one path.
        return latest
            .Concat(earlier)
            .Select(change => change.Path)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Entries with a blank diff are dropped. An entry with a blank path keeps its diff but gets no
    /// header line.
    /// </summary>
    private static string Describe(IReadOnlyList<(string Path, string Diff)> changes)
    {
        return string.Join("\n\n", changes
            .Where(change => !string.IsNullOrWhiteSpace(change.Diff))
            .Select(change => string.IsNullOrWhiteSpace(change.Path)
                ? change.Diff
                : $"--- change to {change.Path} ---\n{change.Diff}"));
    }
}
