namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Reads what each intended write actually left on disk, so restart recovery
/// reports truth instead of charity.
/// </summary>
public static class AppliedChangeInspector
{
    /// <param name="Path">The path the write targeted.</param>
    /// <param name="ExpectedContent">
    /// What the file should hold if it landed.
    /// </param>
    public sealed record IntendedWrite(string Path, string ExpectedContent);

    /// <param name="Path">The path the write targeted.</param>
    /// <param name="Landed">Whether the file holds the change on disk right now.</param>
    /// <param name="Reason">
    /// Why it did not land — present only when <paramref name="Landed"/> is false,
    /// and phrased so an operator reading the resume message knows what happened
    /// rather than merely that something is wrong.
    /// </param>
    public sealed record ChangeOutcome(string Path, bool Landed, string? Reason);

    /// <param name="Outcomes">One outcome per <see cref="IntendedWrite"/>.</param>
    public sealed record InspectionReport(IReadOnlyList<ChangeOutcome> Outcomes)
    {
        /// <summary>True when every intended change is present on disk.</summary>
        public bool AllLanded => Outcomes.All(outcome => outcome.Landed);

        /// <summary>The changes that are not on disk — the ones recovery must not assume landed.</summary>
        public IReadOnlyList<ChangeOutcome> Missing =>
            Outcomes.Where(outcome => !outcome.Landed).ToArray();

        /// <summary>
        /// A resume-message fragment for the changes that did not land, naming
        /// each path and the reason, so the session after a restart knows exactly
        /// what to check rather than being told in generic terms.
        /// </summary>
        public string Summarize()
        {
            // Missing builds a fresh array on each access, so the count check and the join below
            // each filter the outcomes again.
            if (Missing.Count == 0)
            {
                return "Every change landed.";
            }

            // Only failed outcomes reach this line, so Reason is never null here; the paths come
            // out one per line in input order.
            return string.Join("\n", Missing.Select(m => $"{m.Path}: {m.Reason}"));
        }
    }

    /// <summary>
    /// Inspects each intended write against disk through the given reader.
    ///
    /// The reader is a delegate rather than a file system, so inspection works
    /// against a workspace, a fork, or a test double without change — and it
    /// returns <c>null</c> for a path that does not exist, which is how a change
    /// that never happened is distinguished from one that happened elsewhere.
    /// </summary>
    public static InspectionReport Inspect(
        IReadOnlyList<IntendedWrite> intended,
        Func<string, string?> read)
    {
        // The report keeps one outcome per intended write, in the same order, so the capacity is
        // exact.
        var outcomes = new List<ChangeOutcome>(intended.Count);
        foreach (var write in intended)
        {
            string? actual;
            try
            {
                // A throwing reader must not abort the whole inspection; one unreadable path
                // becomes an unknown outcome and the loop moves on.
                actual = read(write.Path);
            }
            catch (Exception exception)
            {
                outcomes.Add(new ChangeOutcome(
                    write.Path,
                    Landed: false,
                    Reason: $"could not be read back after writing ({exception.GetType().Name}), " +
                            "so whether the change landed is unknown"));
                // An unreadable file counts as not landed, so recovery never assumes a change it
                // could not confirm.
                continue;
            }

            if (actual is null)
            {
                // The write reported success, but the file is gone. This is the case
                // that reads as "nothing happened" on an operator's screen while the
                // agent believes it landed — and it is worth saying exactly that.
                outcomes.Add(new ChangeOutcome(
                    write.Path,
                    Landed: false,
                    Reason: "the write reported success but the file does not exist — " +
                            "it was written somewhere else, or removed afterwards"));
                continue;
            }

            // A file that exists but differs after canonicalising counts as overwritten;
            // line-ending and trailing-whitespace differences alone never reach this branch.
            if (!ContentMatches(actual, write.ExpectedContent))
            {
                outcomes.Add(new ChangeOutcome(
                    write.Path,
                    Landed: false,
                    Reason: "the file exists but does not hold what was written — " +
                            "something overwrote it, or the edit was applied elsewhere"));
                continue;
            }

            outcomes.Add(new ChangeOutcome(write.Path, Landed: true, Reason: null));
        }

        return new InspectionReport(outcomes);
    }

    /// <summary>
    /// Compares what is on disk to what was written, without tripping over
    /// line endings.
    ///
    /// A byte-for-byte comparison would report every change as missing on
    /// Windows, where the file reflects the platform's CRLF while the agent's
    /// expected content uses LF — the inspection would cry wolf on every restart
    /// and teach the operator to ignore it. Trailing whitespace is ignored for
    /// the same reason: an editor formatting on save is not a missing change.
    /// </summary>
    private static bool ContentMatches(string actual, string expected)
    {
        return string.Equals(
            Canonical(actual),
            Canonical(expected),
            StringComparison.Ordinal);
    }

    private static string Canonical(string content)
    {
        // For example "a\r\nb \r\n" and "a\nb" both become "a\nb". Only trailing whitespace at the
        // end of the whole content is dropped; trailing spaces on inner lines, leading whitespace
        // and lone "\r" still count.
        return content.Replace("\r\n", "\n", StringComparison.Ordinal).TrimEnd();
    }
}
