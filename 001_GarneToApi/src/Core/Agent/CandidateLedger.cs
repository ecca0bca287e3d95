namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Whether the build proves anything about one candidate cause of the bug. The whole point
/// is that "I've reasoned through it" is not evidence — a candidate stays Unexamined until a
/// build outcome says something about it.
/// </summary>
public enum CandidateStatus
{
    /// <summary>Named by a finding, never yet put to the test.</summary>
    Unexamined,

    /// <summary>
    /// The computed values say this is NOT the cause — the path to a documented symptom
    /// still holds the wrong value with this candidate taken out.
    /// </summary>
    Eliminated,

    /// <summary>
    /// Removing the operation makes a documented symptom correct. Rule-evaluation
    /// "confirmation" is deliberately not a state: an answer in the computed world.
    /// </summary>
    Confirmed
}

/// <summary>
/// One operation the audit found that could plausibly be the cause, and what the build
/// proved about it.
///
/// <para>
/// This exists because the agent judged candidates one at a time — "plausible, try unwrapping,
/// it built" — and when that one was not the cause it had already spent all 12 turns. A
/// Defect4J audit showed that on the three
/// hardest mistakes the real cause was not the first lead but a ternary two lines below it,
/// separated by an invariant the audit's own rules recorded as passing — the agent explored
/// neither. The ledger makes the unexplored candidates visible, and makes "ruled out" a
/// distinction between "I looked at it once and it was fine" and "removing it demonstrably
/// leaves every documented symptom in the same place".
/// </para>
/// </summary>
public sealed record CauseCandidate(
    string Operation,
    string Path,
    int? Line,
    CandidateStatus Status,
    /// <summary>What was observed, stated as a fact rather than a verdict.</summary>
    string Why,
    /// <summary>The distinct values this operation took, when values were observed.</summary>
    IReadOnlyList<string>? Values = null,
    /// <summary>
    /// The symptom's observed inputs no candidate operation accounts for, from the most
    /// recent verdict. These are the clue the fix search narrows on, and before this they
    /// were seen by the model only once, inside a rule <i>change</i> report the next edit
    /// almost always overwrote.
    /// </summary>
    IReadOnlyList<string>? Unexplained = null);

/// <summary>
/// Where a documented symptom value enters the computation — declared by the audit (rule
/// f). This is the path the peeled-source build names: last time a full instrument left
/// only these statements and the path stayed correct, so what remains of the value names
/// the location of the cause exactly, rather than the neighbourhood the agent used to
/// guess from.
/// </summary>
public sealed record SymptomSource(string Path, int? Line, string Reaches);

/// <summary>
/// The cause candidates the audit named, with what the build has shown about each.
///
/// <para>
/// In one benchmark run, turns 1-9 each added lines around the one they believed was the cause, so
/// the confirming change was just another guess and the checks said PARTIALLY REPAIRED
/// forever. The correct line already existed in the file — constraint (a) listed
/// <c>Boolean.FALSE.equals(Position.KEY_ARCHIVE)</c> as a value-cause — but nothing held that
/// fact, so every turn re-derived it by prose recall and usually chose a different
/// procedure. This ledger holds it as a structured fact the agent acts from and the checks
/// verify against, so the two cannot silently disagree.
/// </para>
/// </summary>
public sealed class CandidateLedger
{
    /// <summary>
    /// Upper bound on how many candidates a plan may carry.
    /// </summary>
    public const int MaxPlanCandidates = 6;

    /// <summary>
    /// The location documented symptom values enter the computation, declared by the
    /// audit. Set before any peel is built: the buggy value itself must survive removing
    /// its own candidate routes, so this cannot be recorded from a peel's reading.
    /// </summary>
    public SymptomSource? SymptomSource { get; private set; }

    /// <summary>Records the audit-declared symptom source. A missing block leaves it unset.</summary>
    public void RecordSymptomSource(SymptomSource? declared)
    {
        // A declared source with a blank path is ignored, and any earlier recorded source stays in
        // place.
        if (declared is not null && !string.IsNullOrWhiteSpace(declared.Path))
        {
            SymptomSource = declared;
        }
    }

    /// <summary>
    /// The confirmed cause as a stable string — its location, the declared symptom source
    /// ("-" when none) and the inputs still unexplained ("?" when unknown) — or null when
    /// nothing is confirmed.
    /// </summary>
    public string? ConfirmationState =>
        Confirmed is { } confirmed
            ? $"{confirmed.Path}|{confirmed.Line}|{(SymptomSource is null ? "-" : $"{SymptomSource.Path}:{SymptomSource.Line}")}|" +
              (confirmed.Unexplained is null ? "?" : string.Join(";", confirmed.Unexplained))
            : null;

    /// <summary>
    /// Candidates with a line are keyed by path and line, so two operations recorded on the same
    /// line share one entry. Those without a line are keyed by path plus the normalised operation
    /// text.
    /// </summary>
    private static string KeyOf(CauseCandidate candidate) =>
        candidate.Line is { } line
            ? $"{candidate.Path}|{line}".Trim()
            : (candidate.Path + "|" + Normalise(candidate.Operation)).Trim();

    /// <summary>
    /// Keeps only letters and digits, lowercased, so "Type Cast" and "type-cast;" yield the same
    /// key.
    /// </summary>
    private static string Normalise(string operation) =>
        new(operation.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    public int Count => _candidates.Count;

    /// <summary>
    /// Candidates the build disproved by CHANGING A VALUE: ruled out, with the remaining
    /// wrong value as the receipt. This per-value-change standard (now Eliminated status)
    /// is the influence standard the audit's own rule (j) adopts — a refactor that keeps
    /// every value "pinned" was an inert control, not evidence. Unchanged-value removals
    /// no longer grade out; they stay Unexamined with their value facts kept, so a
    /// mechanism-guided edit still sees and can act on them.
    /// </summary>
    public int EliminatedOnComputedValuesCount => _candidates.Values.Count(candidate =>
        candidate.Status == CandidateStatus.Eliminated &&
        candidate.Values is { Count: > 0 });

    /// <summary>The candidates the build proved are not the cause, with what each removal left.</summary>
    public IReadOnlyList<CauseCandidate> EliminatedOnComputedValues =>
        _candidates.Values.Where(candidate =>
                candidate.Status == CandidateStatus.Eliminated &&
                candidate.Values is { Count: > 0 })
            .ToArray();

    /// <summary>
    /// Counts unexamined candidates both with and without a line.
    /// </summary>
    public int UnexaminedCount => _candidates.Values.Count(c => c.Status == CandidateStatus.Unexamined);

    /// <summary>
    /// Unexamined named leads the audit could not locate to a line (for example
    /// ";type cast" spills): no removal route can be built for them, so they are not fix search
    /// targets — but a verdict's "still unexplained" inputs point at exactly this kind of
    /// expression, and the verdict turn's investigation must be able to reach them.
    /// </summary>
    public int UnlocatedLeadCount => _candidates.Values.Count(c =>
        c.Status == CandidateStatus.Unexamined && c.Line is null);

    /// <summary>The first unlocated named lead, in declaration order, or null.</summary>
    public CauseCandidate? NextUnlocatedLead =>
        _candidates.Values.FirstOrDefault(c =>
            c.Status == CandidateStatus.Unexamined && c.Line is null);

    /// <summary>
    /// Counts every located candidate, whatever its status.
    /// </summary>
    private int LocatedCount => _candidates.Values.Count(c => c.Line is not null);

    public bool HasAny => _candidates.Count > 0;

    /// <summary>
    /// The confirmed cause, when one exists. Confirmation is a computed-world result: the
    /// build output showed a documented symptom correct with this operation taken out, so
    /// the fix search is over and what remains is recording it honestly.
    /// </summary>
    public CauseCandidate? Confirmed => _candidates.Values.FirstOrDefault(c => c.Status == CandidateStatus.Confirmed);

    /// <summary>
    /// Depends on the dictionary's enumeration order. That order follows insertion only while no
    /// entry has been removed.
    /// </summary>
    public CauseCandidate? NextUnexamined =>
        _candidates.Values.FirstOrDefault(c => c.Status == CandidateStatus.Unexamined);

    /// <summary>
    /// An unexamined candidate — preferring the path with strictly the
    /// most unexamined candidates, then the preferred path, then
    /// declaration order. Falls back to <see cref="NextUnexamined"/>
    /// when nothing matches.
    ///
    /// <para>
    /// The shape it replaces picked "class-cast chain" by declaration
    /// order: a value correct after one hop but wrong after the second
    /// is a conversion CHAIN no single-operation removal explains, and
    /// it listed a different path's op first. Each built peel then
    /// cost a full Maven pass to learn nothing.
    /// </para>
    /// </summary>
    public CauseCandidate? NextUnexaminedIn(string? preferredPath)
    {
        // Materialised once so the grouping and the fallbacks below see the same snapshot.
        var unexamined = _candidates.Values
            .Where(c => c.Status == CandidateStatus.Unexamined)
            .ToArray();
        if (unexamined.Length == 0)
        {
            return null;
        }
        // Groups by path with backslashes turned to forward slashes, trimmed and compared without
        // case. A null path falls into the empty-string group.
        var byFile = unexamined
            .GroupBy(candidate => candidate.Path?.Replace('\\', '/').Trim() ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ToArray();
        // A tie between the two largest paths is no preference: the
        // preferred path or the first-declared candidate decides rather
        // than an arbitrary path winning.
        if (byFile.Length > 1 && byFile[0].Count() > byFile[1].Count())
        {
            // Grouping keeps the original order inside each group, so this is that path's
            // first-declared candidate.
            return byFile[0].First();
        }
        if (string.IsNullOrWhiteSpace(preferredPath))
        {
            // Without a preferred path, the tie is settled by declaration order.
            return unexamined[0];
        }
        var normalised = preferredPath.Replace('\\', '/').Trim();
        // A preferred path with no unexamined candidate falls back to the first-declared one
        // instead of returning null.
        return unexamined.FirstOrDefault(candidate =>
            string.Equals(candidate.Path?.Replace('\\', '/').Trim(), normalised,
                StringComparison.OrdinalIgnoreCase))
            ?? unexamined[0];
    }

    public IReadOnlyCollection<CauseCandidate> All => _candidates.Values.ToArray();

    /// <summary>
    /// An Unexamined candidate whose line falls inside
    /// <paramref name="startLine"/>..<paramref name="endLine"/> of
    /// <paramref name="path"/>, or null. The workflow uses this to bridge
    /// what the COMPARISON proved in plain view: when a verdict names a
    /// value's last move in a printer/copier and the candidate ledger
    /// already holds an unexamined removal route there, that route is the
    /// edit the comparison pointed at — the model had built and run a
    /// value instrument without ever acting on it.
    /// </summary>
    public CauseCandidate? UnexaminedWithin(string path, int startLine, int endLine)
    {
        // A blank path matches nothing, rather than matching candidates whose path is empty.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        var normalised = path.Replace('\\', '/').Trim();
        // Both bounds are inclusive, and candidates without a line never match. If startLine is
        // greater than endLine, nothing matches.
        return _candidates.Values.FirstOrDefault(candidate =>
            candidate.Status == CandidateStatus.Unexamined &&
            candidate.Line is { } line &&
            line >= startLine &&
            line <= endLine &&
            string.Equals(candidate.Path?.Replace('\\', '/').Trim(), normalised,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Candidates as markdown bullets for the closing report — the artifact the next
    /// session's brief carries forward. Empty when no candidate was recorded. Conclusive
    /// candidates come first; unexamined ones follow, marked as still open.
    /// </summary>
    public string DescribeAsMarkdown()
    {
        if (_candidates.Count == 0)
        {
            return string.Empty;
        }
        var lines = new List<string>();
        // False sorts before true, so Eliminated and Confirmed candidates come first. OrderBy is
        // stable, so each half keeps its dictionary order.
        foreach (var candidate in _candidates.Values.OrderBy(c => c.Status == CandidateStatus.Unexamined))
        {
            var location = candidate.Line is null ? candidate.Path : $"{candidate.Path}:{candidate.Line}";
            var verdict = candidate.Status switch
            {
                CandidateStatus.Eliminated => "ruled out",
                CandidateStatus.Confirmed => "CONFIRMED",
                _ => "still open"
            };
            // A blank reason drops the trailing dash entirely.
            var why = string.IsNullOrWhiteSpace(candidate.Why) ? string.Empty : " — " + candidate.Why;
            lines.Add($"- **{verdict}** — {candidate.Operation} (`{location}`){why}");
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Keys compare case-insensitively, so paths that differ only in letter case collapse to one
    /// candidate.
    /// </summary>
    private readonly Dictionary<string, CauseCandidate> _candidates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Single-line form for the agent's prompt, in dictionary order. Unlike the markdown form it
    /// does not sort by status, and it returns an empty string when the ledger is empty.
    /// </summary>
    public string Describe()
    {
        return string.Join("; ", _candidates.Values.Select(candidate =>
        {
            var location = candidate.Line is null ? candidate.Path : $"{candidate.Path}:{candidate.Line}";
            var verdict = candidate.Status switch
            {
                CandidateStatus.Eliminated => "ruled out",
                CandidateStatus.Confirmed => "CONFIRMED",
                _ => "not yet examined"
            };
            var why = string.IsNullOrWhiteSpace(candidate.Why) ? string.Empty : " — " + candidate.Why;
            return $"{candidate.Operation} ({location}): {verdict}{why}";
        }));
    }
}
