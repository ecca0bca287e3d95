/*
 * Shrinks the observations and code context sections carried into a retried investigation, with
 * the degree of shrinking chosen by an InvestigationRetryMutation. Each item is first ranked into
 * a CompactionTier from its text or its purpose label. Tier0 items stay uncompressed, Tier1 and
 * Tier2 are kept, summarized or compressed, and Tier3 items are dropped except when
 * CompactSections is told to preserve them. Observation lists are walked in order against a
 * running token estimate, so earlier items claim the budget first, and a list that would end up
 * empty is returned unchanged. Compression goes through the injected IContextOperatingSystem, with
 * plain truncation used if that call throws.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Context;

namespace GarneTo.Api.Core.Agent;

public sealed class InvestigationContextCompactor
{
    /// <summary>
    /// Provides the Compress call used by CompressObservation; it is required, so the constructor
    /// throws on null.
    /// </summary>
    private readonly IContextOperatingSystem _contextOperatingSystem;
    /// <summary>
    /// Also the length above which an observation ranks Tier3, and the cut length used by
    /// SummarizeObservation.
    /// </summary>
    private const int SummarizedObservationChars = 2000;
    /// <summary>
    /// A compressed section keeps its first 1200 and last 400 characters.
    /// </summary>
    private const int CompressedSectionHeadChars = 1200;
    private const int CompressedSectionTailChars = 400;

    public InvestigationContextCompactor(IContextOperatingSystem contextOperatingSystem)
    {
        _contextOperatingSystem = contextOperatingSystem
            ?? throw new ArgumentNullException(nameof(contextOperatingSystem));
    }

    /// <summary>
    /// None, an empty list or an unrecognized mutation returns the same list instance untouched.
    /// </summary>
    public IReadOnlyList<string> Compact(
        IReadOnlyList<string> observations,
        InvestigationRetryMutation mutation,
        int targetTokenBudget)
    {
        if (observations.Count == 0 || mutation == InvestigationRetryMutation.None)
        {
            return observations;
        }

        return mutation switch
        {
            InvestigationRetryMutation.CompactObservations => CompactObservations(observations, targetTokenBudget),
            InvestigationRetryMutation.FullCompaction => FullCompaction(observations, targetTokenBudget),
            _ => observations,
        };
    }

    /// <summary>
    /// CompactObservations keeps Tier3 sections and FullCompaction drops them; in both cases only
    /// Tier2 sections are rewritten.
    /// </summary>
    public IReadOnlyList<CodeContextSection> CompactSections(
        IReadOnlyList<CodeContextSection> sections,
        InvestigationRetryMutation mutation)
    {
        if (sections.Count == 0 || mutation == InvestigationRetryMutation.None)
        {
            return sections;
        }

        return mutation switch
        {
            InvestigationRetryMutation.CompactObservations => CompactSectionsInternal(sections, preserveTier3: true),
            InvestigationRetryMutation.FullCompaction => CompactSectionsInternal(sections, preserveTier3: false),
            _ => sections,
        };
    }

    /// <summary>
    /// Works without a mutation. Tier0 observations are always kept and counted even past the
    /// budget, Tier3 ones are dropped, and the rest are compressed to an equal share of the budget
    /// and added only while they fit.
    /// </summary>
    public IReadOnlyList<string> CompactRawEvidence(
        IReadOnlyList<string> observations,
        int targetTokenBudget)
    {
        if (observations.Count == 0 || targetTokenBudget <= 0)
        {
            return observations;
        }

        var result = new List<string>(observations.Count);
        var compactedTokens = 0;
        foreach (var observation in observations)
        {
            var tier = GetObservationTier(observation);
            if (tier == CompactionTier.Tier0)
            {
                var observationTokens = TokenEstimator.Estimate(observation, ContentKind.English);
                result.Add(observation);
                compactedTokens += observationTokens;
                continue;
            }

            if (tier == CompactionTier.Tier3)
            {
                continue;
            }

            // The per-item target is the budget split evenly, with a floor of 50. A budget of 4000
            // over 10 observations gives 400 each, while 1000 over 40 gives 25, which is raised to
            // 50.
            var trimmed = CompressObservation(observation, Math.Max(50, targetTokenBudget / Math.Max(1, observations.Count)));
            var trimmedTokens = TokenEstimator.Estimate(trimmed, ContentKind.English);
            // A compressed item that does not fit is skipped, but later smaller items can still be
            // added because the loop does not stop.
            if (compactedTokens + trimmedTokens <= targetTokenBudget)
            {
                result.Add(trimmed);
                compactedTokens += trimmedTokens;
            }
        }

        // With no item fitting, the uncompacted input comes back rather than an empty list.
        return result.Count > 0 ? result : observations;
    }

    /// <summary>
    /// Blank purposes and "distilled_knowledge" (matched ignoring case) are Tier0. Every other
    /// label is matched case-sensitively, so "Tool_Output" falls to the Tier1 default instead of
    /// Tier3.
    /// </summary>
    public static CompactionTier GetSectionTier(string? purpose)
    {
        if (string.IsNullOrWhiteSpace(purpose))
        {
            return CompactionTier.Tier0;
        }

        if (string.Equals(purpose, "distilled_knowledge", StringComparison.OrdinalIgnoreCase))
        {
            return CompactionTier.Tier0;
        }

        return purpose switch
        {
            "artifact_context" => CompactionTier.Tier0,
            "current_file_context" => CompactionTier.Tier0,
            "current_file" => CompactionTier.Tier0,
            "active_file" => CompactionTier.Tier0,
            "selected_code" => CompactionTier.Tier0,
            "narrowed_scope" => CompactionTier.Tier0,
            "scoped_file" => CompactionTier.Tier0,
            "user_follow_up" => CompactionTier.Tier0,
            "target_file" => CompactionTier.Tier0,
            "conclusions" => CompactionTier.Tier0,
            "session_objective_summary" => CompactionTier.Tier1,
            "scope_summary" => CompactionTier.Tier1,
            "findings" => CompactionTier.Tier1,
            "investigation_findings" => CompactionTier.Tier1,
            "semantic_slice" => CompactionTier.Tier2,
            "file_excerpt" => CompactionTier.Tier2,
            "code_context" => CompactionTier.Tier2,
            "historical_diagnostic" => CompactionTier.Tier3,
            "stale_observation" => CompactionTier.Tier3,
            "repetitive_output" => CompactionTier.Tier3,
            "tool_output" => CompactionTier.Tier3,
            "diagnostic" => CompactionTier.Tier3,
            "archive_eligible" => CompactionTier.Tier3,
            _ => CompactionTier.Tier1,
        };
    }

    /// <summary>
    /// Checks run in order and the first match decides. Blank is Tier3, and anything under 100
    /// characters is Tier1 even if it says final. After that, final, blocked or aborted give Tier0,
    /// a quoted "tool" or "succeeded" key gives Tier2, over 2000 characters gives Tier3, and the
    /// rest is Tier2. Contains is a substring test, so "finally" also counts as final.
    /// </summary>
    public static CompactionTier GetObservationTier(string? observation)
    {
        if (string.IsNullOrWhiteSpace(observation))
        {
            return CompactionTier.Tier3;
        }

        if (observation.Length < 100)
        {
            return CompactionTier.Tier1;
        }

        if (observation.Contains("final", StringComparison.OrdinalIgnoreCase)
            || observation.Contains("blocked", StringComparison.OrdinalIgnoreCase)
            || observation.Contains("aborted", StringComparison.OrdinalIgnoreCase))
        {
            return CompactionTier.Tier0;
        }

        if (observation.Contains("\"tool\"", StringComparison.OrdinalIgnoreCase)
            || observation.Contains("\"succeeded\"", StringComparison.OrdinalIgnoreCase))
        {
            return CompactionTier.Tier2;
        }

        if (observation.Length > SummarizedObservationChars)
        {
            return CompactionTier.Tier3;
        }

        return CompactionTier.Tier2;
    }

    /// <summary>
    /// Tier3 is dropped, Tier2 is compressed to an even share of the budget, and Tier0 and Tier1
    /// are kept whole. Each item is added only if the running estimate stays within
    /// targetTokenBudget.
    /// </summary>
    private IReadOnlyList<string> CompactObservations(IReadOnlyList<string> observations, int targetTokenBudget)
    {
        var result = new List<string>(observations.Count);
        var compactedTokens = 0;

        foreach (var observation in observations)
        {
            var tier = GetObservationTier(observation);
            if (tier == CompactionTier.Tier3)
            {
                continue;
            }

            if (tier == CompactionTier.Tier2)
            {
                var compressed = CompressObservation(observation, Math.Max(50, targetTokenBudget / Math.Max(1, observations.Count)));
                var compressedTokens = TokenEstimator.Estimate(compressed, ContentKind.English);
                if (compactedTokens + compressedTokens <= targetTokenBudget)
                {
                    result.Add(compressed);
                    compactedTokens += compressedTokens;
                }
                continue;
            }

            var observationTokens = TokenEstimator.Estimate(observation, ContentKind.English);
            if (compactedTokens + observationTokens <= targetTokenBudget)
            {
                result.Add(observation);
                compactedTokens += observationTokens;
            }
        }

        return result.Count > 0 ? result : observations;
    }

    /// <summary>
    /// Harsher than CompactObservations: Tier2 is compressed toward a fixed 30-token target and
    /// Tier1 goes through SummarizeObservation, while Tier0 is still kept whole when it fits.
    /// </summary>
    private IReadOnlyList<string> FullCompaction(IReadOnlyList<string> observations, int targetTokenBudget)
    {
        var result = new List<string>(observations.Count);
        var compactedTokens = 0;

        foreach (var observation in observations)
        {
            var tier = GetObservationTier(observation);
            if (tier == CompactionTier.Tier3)
            {
                continue;
            }

            if (tier == CompactionTier.Tier2)
            {
                var compressed = CompressObservation(observation, 30);
                var compressedTokens = TokenEstimator.Estimate(compressed, ContentKind.English);
                if (compactedTokens + compressedTokens <= targetTokenBudget)
                {
                    result.Add(compressed);
                    compactedTokens += compressedTokens;
                }
                continue;
            }

            if (tier == CompactionTier.Tier1)
            {
                var summary = SummarizeObservation(observation);
                var summaryTokens = TokenEstimator.Estimate(summary, ContentKind.English);
                if (compactedTokens + summaryTokens <= targetTokenBudget)
                {
                    result.Add(summary);
                    compactedTokens += summaryTokens;
                }
                continue;
            }

            var observationTokens = TokenEstimator.Estimate(observation, ContentKind.English);
            if (compactedTokens + observationTokens <= targetTokenBudget)
            {
                result.Add(observation);
                compactedTokens += observationTokens;
            }
        }

        return result.Count > 0 ? result : observations;
    }

    private IReadOnlyList<CodeContextSection> CompactSectionsInternal(
        IReadOnlyList<CodeContextSection> sections,
        bool preserveTier3)
    {
        var result = new List<CodeContextSection>(sections.Count);

        foreach (var section in sections)
        {
            var tier = GetSectionTier(section.Purpose);
            if (!preserveTier3 && tier == CompactionTier.Tier3)
            {
                continue;
            }

            // Compressed sections are rebuilt with only path, purpose and content, so their line
            // range and members are not carried over.
            if (tier == CompactionTier.Tier2)
            {
                var compressed = CompressSectionContent(section.Content);
                result.Add(new CodeContextSection
                {
                    Path = section.Path,
                    Purpose = section.Purpose,
                    Content = compressed,
                });
                continue;
            }

            result.Add(section);
        }

        return result;
    }

    /// <summary>
    /// Strings under 50 characters are returned as they are, without calling Compress.
    /// </summary>
    private string CompressObservation(string observation, int targetBudget)
    {
        if (string.IsNullOrWhiteSpace(observation) || observation.Length < 50)
        {
            return observation;
        }

        try
        {
            return _contextOperatingSystem.Compress(
                observation,
                ContextCategory.Investigation,
                CompressionStrategy.Summarize,
                targetBudget);
        }
        catch
        {
            // Fallback for any exception from Compress: keep a share of the characters equal to
            // budget over estimated tokens, clamped to 10%–90%, and at least 32 characters. With
            // 1000 characters estimated at 250 tokens and a budget of 50, the ratio is 0.2 and 200
            // characters are kept. A budget of 500 clamps to 0.9, giving 900.
            var ratio = Math.Clamp(targetBudget / (double)Math.Max(1, TokenEstimator.Estimate(observation, ContentKind.English)), 0.1, 0.9);
            var targetChars = Math.Max(32, (int)Math.Floor(observation.Length * ratio));
            return observation.Length <= targetChars
                ? observation
                : observation[..targetChars] + "...[compacted]";
        }
    }

    /// <summary>
    /// Observations under 100 characters or up to 2000 characters come back unchanged; longer ones
    /// keep their first 2000 characters plus a marker.
    /// </summary>
    private static string SummarizeObservation(string observation)
    {
        if (string.IsNullOrWhiteSpace(observation) || observation.Length < 100)
        {
            return observation;
        }

        var maxChars = SummarizedObservationChars;
        return observation.Length <= maxChars
            ? observation
            : observation[..maxChars] + "...[summarized]";
    }

    /// <summary>
    /// Content under 200 characters or up to 1600 characters is returned as is, and null becomes
    /// empty. A 5000-character section becomes its first 1200 characters, a marker line and its
    /// last 400.
    /// </summary>
    private static string CompressSectionContent(string content)
    {
        if (string.IsNullOrWhiteSpace(content) || content.Length < 200)
        {
            return content ?? string.Empty;
        }

        if (content.Length <= CompressedSectionHeadChars + CompressedSectionTailChars)
        {
            return content;
        }

        return content[..CompressedSectionHeadChars] +
               "\n...[compressed]...\n" +
               content[^CompressedSectionTailChars..];
    }
}
