namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Accumulates the <c>conclude</c> verdicts across an investigation's passes.
///
/// A pass over one ancestor concludes that ancestor's own files and points
/// deeper; the pass that reaches the real site concludes those. Each pass is a
/// separate session that remembers nothing of the last, so the durable record is
/// what the loop keeps between them — and handing that record back to the samples
/// has to use the same shape they wrote it. If this returns a different type the
/// conversion silently produces nothing, and the second pass was then sampled
/// with no prior conclusions at all.
/// </summary>
public static class RootCauseSiteAccumulator
{
    /// <summary>
    /// Earlier passes come first, so the order of first conclusion is kept and a later pass cannot
    /// reorder sites.
    /// </summary>
    public static IReadOnlyList<string> Merge(
        IReadOnlyList<string> alreadyConcluded,
        IReadOnlyList<string> concludedThisPass)
    {
        var sites = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var site in (alreadyConcluded ?? Array.Empty<string>())
            .Concat(concludedThisPass ?? Array.Empty<string>()))
        {
            if (string.IsNullOrWhiteSpace(site))
            {
                continue;
            }

            // Duplicates are detected ignoring case and slash direction: "Src\A.cs" and "src/a.cs"
            // count as one site, and the first spelling seen is kept.
            var normalized = site.Trim().Replace('\\', '/');
            if (seen.Add(normalized))
            {
                // The stored entry is only trimmed, not slash-normalized, so the path keeps the
                // form the pass wrote.
                sites.Add(site.Trim());
            }
        }

        return sites;
    }
}
