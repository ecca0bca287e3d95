namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Tracks how much of each (workspace-relative) file an external agent has actually read, plus whether
/// each of its read calls revealed lines it had not looked at before.
///
/// Pure record-keeping with no file I/O.
/// </summary>
public sealed class ReadCoverage
{
    private readonly Dictionary<string, List<(int Start, int End)>> _seen = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _totalLines = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Fraction (0..1) of the file's lines that have been read at least once. 0 when the file
    /// length is unknown or it has not been read; never exceeds 1.</summary>
    public double FractionCovered(string path)
    {
        // A file that was read but has no known length reports 0, not a partial figure.
        if (!_totalLines.TryGetValue(path, out var total) || total <= 0 || !_seen.TryGetValue(path, out var ranges) || ranges.Count == 0)
        {
            return 0d;
        }

        // Merge overlapping/adjacent ranges, then count the distinct lines they cover.
        var merged = ranges.OrderBy(range => range.Start).ToArray();
        var covered = 0;
        var runStart = merged[0].Start;
        var runEnd = merged[0].End;
        foreach (var (start, end) in merged.Skip(1))
        {
            // Adjacent ranges merge too, so 1..10 and 11..20 form one run of 20 lines.
            if (start <= runEnd + 1)
            {
                runEnd = Math.Max(runEnd, end);
            }
            else
            {
                covered += runEnd - runStart + 1;
                runStart = start;
                runEnd = end;
            }
        }
        covered += runEnd - runStart + 1;

        // Clamped because reads can run past a stale or short recorded length, e.g. 120 covered
        // lines over 100 total gives 1.
        return Math.Min(1d, (double)covered / total);
    }

    /// <summary>The path the agent has read the largest fraction of; null when nothing has been read.</summary>
    public string? MostReadFile
        => _totalLines.Keys.Concat(_seen.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(FractionCovered)
            .FirstOrDefault(path => FractionCovered(path) > 0d);

    /// <summary>Record a known file length (first read of a file teaches us how big it is).</summary>
    public void NoteFileLength(string path, int totalLines)
    {
        if (!string.IsNullOrWhiteSpace(path) && totalLines > 0)
        {
            _totalLines[path] = totalLines;
        }
    }

    /// <summary>Record a read of lines <paramref name="startLine"/>..<paramref name="endLine"/> (1-based,
    /// inclusive; a null end means only the start line). Returns true when the read revealed at least one
    /// line that had not been read before; an idle poll of unchanged lines returns false.</summary>
    public bool RevealedNewLines(string path, int startLine, int? endLine)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Lines below 1 are clamped to 1, and an end before the start collapses to the start line.
        var start = Math.Max(1, startLine);
        var end = Math.Max(start, endLine ?? start);
        if (!_seen.TryGetValue(path, out var ranges))
        {
            ranges = [];
            _seen[path] = ranges;
        }

        // Count lines in [start,end] already covered by prior ranges; anything else in the range is new.
        var previouslyCovered = 0;
        // Prior ranges are clipped to [start,end] and merged, so overlaps between old ranges are
        // not counted twice.
        var alreadyOverlapping = ranges
            .Select(range => (Start: Math.Max(start, range.Start), End: Math.Min(end, range.End)))
            .Where(range => range.End >= range.Start)
            .OrderBy(range => range.Start)
            .ToList();
        if (alreadyOverlapping.Count > 0)
        {
            var runStart = alreadyOverlapping[0].Start;
            var runEnd = alreadyOverlapping[0].End;
            foreach (var (s, e) in alreadyOverlapping.Skip(1))
            {
                if (s <= runEnd + 1)
                {
                    runEnd = Math.Max(runEnd, e);
                }
                else
                {
                    previouslyCovered += runEnd - runStart + 1;
                    runStart = s;
                    runEnd = e;
                }
            }
            previouslyCovered += runEnd - runStart + 1;
        }

        // Ranges are stored unmerged, so repeated polls keep growing the list; FractionCovered
        // merges them on every call.
        ranges.Add((start, end));
        // Example: prior reads 1..10 and 15..20, new read 5..18: 6+4=10 lines already seen out of
        // 14, so it returns true.
        return (end - start + 1) > previouslyCovered;
    }
}
