/*
 * Splits a per-task token budget across context categories and shrinks text to fit a token target.
 * Both Allocate overloads take the total from ResolveTotalBudget, walk their inputs in descending
 * rank and subtract each grant from a running remaining count. The request overload only grants or
 * cuts numbers, while the provider overload also caps each provider by its category in
 * GetDefaultProfile and asks it to compress itself before cutting. Compress is independent of
 * allocation: it dispatches to one reducer per strategy, and those reducers fall back on a
 * character cut that assumes 3 characters per token for code and 4 for English. Apart from the
 * options and logger, no state is kept between calls.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// ContextOS implementation.
/// Centralized context memory manager that enforces budgets per category,
/// allocates context intelligently by priority, compresses/summarizes when needed,
/// and provides importance scoring.
/// </summary>
public sealed class ContextOperatingSystem : IContextOperatingSystem
{
    private const int DefaultCategoryMaxTokens = 6000;
    private readonly ContextOsOptions _options;
    private readonly ILogger<ContextOperatingSystem> _logger;

    public ContextOperatingSystem(
        IOptions<ContextOsOptions> options,
        ILogger<ContextOperatingSystem> logger)
    {
        // The options value is read once here, so the Budgets map used by ResolveTotalBudget is
        // whatever it held at construction.
        _options = options.Value;
        _logger = logger;
    }

    public ContextAllocationResult Allocate(
        TaskType taskType,
        IReadOnlyList<ContextBudget> requests)
    {
        // Ranks by ImportanceScore first and Priority second; ContextBudget defaults
        // ImportanceScore to 1.0, so unless callers set it the order comes from Priority alone,
        // and equal keys keep their input order because LINQ ordering is stable.
        var budget = ResolveTotalBudget(taskType);
        var sortedRequests = requests
            .OrderByDescending(r => r.ImportanceScore)
            .ThenByDescending(r => r.Priority)
            .ToList();

        var allocations = new List<ContextAllocation>();
        var remaining = budget;

        foreach (var request in sortedRequests)
        {
            int allocated;
            bool truncated = false;
            string? truncationReason = null;

            // Required requests take their full MaxTokens regardless of what is left, so remaining
            // can go negative; every later optional request then lands in the truncation branch
            // with a zero allocation.
            if (request.IsRequired)
            {
                allocated = request.MaxTokens;
            }
            else if (request.MaxTokens <= remaining)
            {
                allocated = request.MaxTokens;
            }
            else
            {
                // Gives an optional request whatever is left, never a negative amount: with 300
                // remaining and 500 requested it gets 300, is marked truncated, and remaining
                // drops to 0, so every later optional request gets 0.
                allocated = Math.Max(remaining, 0);
                truncated = true;
                truncationReason = $"Budget exceeded: requested {request.MaxTokens}, remaining {remaining}";
            }

            allocations.Add(new ContextAllocation
            {
                Category = request.Category,
                AllocatedTokens = allocated,
                RequestedTokens = request.MaxTokens,
                Truncated = truncated,
                TruncationReason = truncationReason,
                Compressed = false,
                OriginalTokens = request.MaxTokens,
            });

            remaining -= allocated;
        }

        // Because required requests ignore the remaining count, this total can exceed the budget.
        var totalAllocated = allocations.Sum(a => a.AllocatedTokens);

        _logger.LogDebug(
            "ContextOS allocated {Allocated}/{Budget} tokens across {Count} categories for {TaskType}",
            totalAllocated, budget, allocations.Count, taskType);

        // Only the request path's cuts are counted as truncated, e.g. 500 requested and 300
        // granted adds 200; nothing is compressed here, so the compressed total is always 0.
        return new ContextAllocationResult
        {
            Allocations = allocations,
            TotalAllocatedTokens = totalAllocated,
            TotalBudget = budget,
            TotalCompressedTokens = 0,
            TotalTruncatedTokens = allocations.Sum(a => a.Truncated ? (a.RequestedTokens - a.AllocatedTokens) : 0),
        };
    }

    /// <summary>
    /// Ranks providers by ComputeImportance with an empty objective, an empty chain and no
    /// confidence or metadata, so relevance, recency, dependency impact and confidence are fixed at
    /// 0.5, 0.5, 0.3 and 0.5, and only validation criticality (0.8 for ScopeFiles and Diagnostics,
    /// 0.3 otherwise) varies by category.
    /// </summary>
    public ContextAllocationResult Allocate(
        TaskType taskType,
        IReadOnlyList<IContextProvider> providers)
    {
        var budget = ResolveTotalBudget(taskType);
        var profiles = GetDefaultProfile(taskType);
        var sorted = providers
            .Select(p => new
            {
                Provider = p,
                Profile = profiles.FirstOrDefault(b => b.Category == p.Category),
                Score = ComputeImportance(p.Category, p.ProviderName, string.Empty, [], default),
            })
            .OrderByDescending(x => x.Score.Composite)
            .ToList();

        var allocations = new List<ContextAllocation>();
        var remaining = budget;
        var totalCompressed = 0;
        var totalTruncated = 0;

        foreach (var item in sorted)
        {
            var provider = item.Provider;
            var estimated = provider.GetEstimatedTokens();
            // A profile's MaxTokens is taken as is here even when it exceeds what is left; the
            // next line applies the remaining count.
            var maxForCategory = item.Profile?.MaxTokens ?? Math.Min(DefaultCategoryMaxTokens, remaining);
            var isRequired = item.Profile?.IsRequired ?? false;
            // remaining can already be negative after a required provider took more than its
            // share, which makes allocated zero or negative and steers later providers past the
            // compression branch.
            var allocated = Math.Min(maxForCategory, remaining);
            var wasCompressed = false;
            var originalTokens = estimated;
            var actualTokens = estimated;

            // Compress if provider estimates more than allocated
            if (estimated > allocated && allocated > 0)
            {
                // The provider returns its compressed items; their summed EstimatedTokens becomes
                // the new size, and the saving is added to the compressed total even if the result
                // still needs cutting.
                if (provider.TryCompress(allocated, out var compressedItems))
                {
                    wasCompressed = true;
                    actualTokens = compressedItems.Sum(i => i.EstimatedTokens);
                    totalCompressed += originalTokens - actualTokens;
                    _logger.LogDebug(
                        "ContextOS compressed {Provider} from {Original} to {Compressed} tokens",
                        provider.ProviderName, originalTokens, actualTokens);
                }

                // Still over budget after compression — truncate
                if (actualTokens > allocated)
                {
                    // Example: estimated 900, allocated 600, compression to 700 adds 200 to the
                    // compressed total, then 100 is cut here and 600 is granted.
                    var truncatedAmount = actualTokens - allocated;
                    actualTokens = allocated;
                    totalTruncated += truncatedAmount;
                    _logger.LogDebug(
                        "ContextOS truncated {Provider}: {Allocated} of {Requested} tokens",
                        provider.ProviderName, actualTokens, estimated);
                }
            }
            else if (isRequired && estimated > allocated)
            {
                // Required but over budget — allocate what's needed
                actualTokens = estimated; // required items get full allocation, budget is soft
            }
            else if (!isRequired && estimated > allocated)
            {
                // Optional item with no budget left — drop it
                totalTruncated += estimated;
                // With no room left, an optional provider is dropped entirely and its whole
                // estimate counts as truncated.
                actualTokens = 0;
            }

            // Truncated is set only for reductions made without compression, while
            // TruncationReason looks only at the token counts, so a compressed and then cut
            // provider has Compressed true, Truncated false and a reason set.
            allocations.Add(new ContextAllocation
            {
                Category = provider.Category,
                AllocatedTokens = actualTokens,
                RequestedTokens = estimated,
                Truncated = actualTokens < estimated && !wasCompressed,
                TruncationReason = actualTokens < estimated ? $"Exceeded budget: {estimated} > {allocated}" : null,
                Compressed = wasCompressed,
                OriginalTokens = originalTokens,
            });

            // Subtracting the actual grant rather than the cap lets unused room flow to later
            // providers, and a required provider's overshoot drives remaining below zero.
            remaining -= actualTokens;
        }

        var totalAllocated = allocations.Sum(a => a.AllocatedTokens);

        _logger.LogDebug(
            "ContextOS allocated {Allocated}/{Budget} tokens across {Count} providers for {TaskType} (compressed: {Compressed}, truncated: {Truncated})",
            totalAllocated, budget, allocations.Count, taskType, totalCompressed, totalTruncated);

        return new ContextAllocationResult
        {
            Allocations = allocations,
            TotalAllocatedTokens = totalAllocated,
            TotalBudget = budget,
            TotalCompressedTokens = totalCompressed,
            TotalTruncatedTokens = totalTruncated,
        };
    }

    /// <summary>
    /// Budgets are keyed by the enum name, e.g. "Modify"; any task type missing from the options
    /// gets 2000.
    /// </summary>
    public int ResolveTotalBudget(TaskType taskType)
    {
        var key = taskType.ToString();
        if (_options.Budgets.TryGetValue(key, out var budget))
            return budget;

        return 2000; // fallback
    }

    /// <summary>
    /// In the provider path only MaxTokens and IsRequired of these entries are read, and the first
    /// entry per category is the one used. The Modify caps sum to 4700, so under the 2000 fallback
    /// the later, lower-ranked categories end up cut or dropped; Validate and Review share the same
    /// profile, and any other task type gets only SystemRules and ScopeFiles.
    /// </summary>
    public IReadOnlyList<ContextBudget> GetDefaultProfile(TaskType taskType)
    {
        return taskType switch
        {
            TaskType.Modify => new[]
            {
                CreateBudget(ContextCategory.SystemRules, 600, 100, isRequired: true),
                CreateBudget(ContextCategory.ScopeFiles, 1500, 90),
                CreateBudget(ContextCategory.Investigation, 800, 80),
                CreateBudget(ContextCategory.Retrieval, 600, 70),
                CreateBudget(ContextCategory.Memory, 300, 65),
                CreateBudget(ContextCategory.Symbols, 200, 60),
                CreateBudget(ContextCategory.Diagnostics, 200, 50),
                CreateBudget(ContextCategory.PreviousResponse, 300, 40),
                CreateBudget(ContextCategory.DependencyImpact, 200, 30),
            },
            TaskType.Plan => new[]
            {
                CreateBudget(ContextCategory.SystemRules, 400, 100, isRequired: true),
                CreateBudget(ContextCategory.ScopeFiles, 600, 90),
                CreateBudget(ContextCategory.Diagnostics, 200, 50),
                CreateBudget(ContextCategory.Memory, 200, 40),
                CreateBudget(ContextCategory.DependencyImpact, 200, 30),
            },
            TaskType.Generate => new[]
            {
                CreateBudget(ContextCategory.SystemRules, 400, 100, isRequired: true),
                CreateBudget(ContextCategory.ScopeFiles, 800, 90),
                CreateBudget(ContextCategory.Investigation, 400, 80),
                CreateBudget(ContextCategory.Retrieval, 400, 70),
                CreateBudget(ContextCategory.Memory, 200, 60),
                CreateBudget(ContextCategory.Diagnostics, 100, 50),
            },
            TaskType.Fix => new[]
            {
                CreateBudget(ContextCategory.SystemRules, 600, 100, isRequired: true),
                CreateBudget(ContextCategory.ScopeFiles, 1500, 90),
                CreateBudget(ContextCategory.Investigation, 800, 80),
                CreateBudget(ContextCategory.Retrieval, 600, 70),
                CreateBudget(ContextCategory.Memory, 300, 65),
                CreateBudget(ContextCategory.Diagnostics, 200, 50),
                CreateBudget(ContextCategory.PreviousResponse, 300, 40),
            },
            TaskType.Validate => new[]
            {
                CreateBudget(ContextCategory.SystemRules, 400, 100, isRequired: true),
                CreateBudget(ContextCategory.ScopeFiles, 500, 90),
                CreateBudget(ContextCategory.Diagnostics, 200, 50),
                CreateBudget(ContextCategory.PreviousResponse, 100, 40),
            },
            TaskType.Review => new[]
            {
                CreateBudget(ContextCategory.SystemRules, 400, 100, isRequired: true),
                CreateBudget(ContextCategory.ScopeFiles, 500, 90),
                CreateBudget(ContextCategory.Diagnostics, 200, 50),
                CreateBudget(ContextCategory.PreviousResponse, 100, 40),
            },
            _ => new[]
            {
                CreateBudget(ContextCategory.SystemRules, 400, 100, isRequired: true),
                CreateBudget(ContextCategory.ScopeFiles, 500, 90),
            },
        };
    }

    /// <summary>
    /// Each component lands in the 0.0 to 1.0 range; a supplied planner confidence wins over a
    /// "confidence" metadata entry, and with neither the value is 0.5.
    /// </summary>
    public ImportanceScore ComputeImportance(
        ContextCategory category,
        string itemIdentifier,
        string taskObjective,
        IReadOnlyList<string> dependencyChain,
        double? plannerConfidence,
        IReadOnlyDictionary<string, string>? itemMetadata = null)
    {
        var taskRelevance = ComputeTaskRelevance(itemIdentifier, taskObjective);
        var recency = ComputeRecency(itemMetadata);
        var dependencyImpact = ComputeDependencyImpact(itemIdentifier, dependencyChain);
        var validationCriticality = ComputeValidationCriticality(category, itemMetadata);
        var confidence = plannerConfidence ?? ParseMetadataConfidence(itemMetadata);

        return new ImportanceScore
        {
            TaskRelevance = taskRelevance,
            Recency = recency,
            DependencyImpact = dependencyImpact,
            ValidationCriticality = validationCriticality,
            PlannerConfidence = confidence,
        };
    }

    /// <summary>
    /// Returns an empty string for empty content or a target of zero or less, and the content
    /// unchanged when its estimate already fits; any strategy without its own reducer falls back to
    /// the plain cut.
    /// </summary>
    public string Compress(
        string content,
        ContextCategory category,
        CompressionStrategy strategy,
        int targetTokens)
    {
        if (string.IsNullOrEmpty(content) || targetTokens <= 0)
            return string.Empty;

        var kind = ResolveContentKind(category);
        var currentTokens = TokenEstimator.Estimate(content, kind);
        if (currentTokens <= targetTokens)
            return content;

        var compressed = strategy switch
        {
            CompressionStrategy.Summarize => SummarizeContent(content, category, targetTokens),
            CompressionStrategy.Collapse => CollapseContent(content, category, targetTokens),
            CompressionStrategy.SemanticConvert => SemanticConvertContent(content, category, targetTokens),
            _ => TruncateToTokenBudget(content, targetTokens, kind),
        };

        return compressed;
    }

    // ── Budget factory ──

    private static ContextBudget CreateBudget(
        ContextCategory category,
        int maxTokens,
        int priority,
        bool isRequired = false)
    {
        return new ContextBudget
        {
            Category = category,
            MaxTokens = maxTokens,
            Priority = priority,
            IsRequired = isRequired,
        };
    }

    // ── Importance scoring components ──

    private static double ComputeTaskRelevance(string itemIdentifier, string taskObjective)
    {
        // Blank inputs get a neutral 0.5, so providers scored without an objective are not ranked
        // down for relevance.
        if (string.IsNullOrWhiteSpace(taskObjective) || string.IsNullOrWhiteSpace(itemIdentifier))
            return 0.5;

        var objectiveTokens = TokenizeForRelevance(taskObjective);
        var itemTokens = TokenizeForRelevance(itemIdentifier);

        if (objectiveTokens.Count == 0 || itemTokens.Count == 0)
            return 0.5;

        // Fraction of the item's words found in the objective: item "user service" against
        // objective "fix user login" matches 1 of 2 words, giving 0.5; words are runs of two or
        // more letters, digits or underscores, so "User_Service" counts as one word.
        var overlap = itemTokens.Count(t => objectiveTokens.Contains(t, StringComparer.OrdinalIgnoreCase));
        return Math.Clamp((double)overlap / itemTokens.Count, 0.0, 1.0);
    }

    private static double ComputeRecency(IReadOnlyDictionary<string, string>? metadata)
    {
        // Without metadata or a parseable "createdAt" the score stays at 0.5.
        if (metadata is not null && metadata.TryGetValue("createdAt", out var createdAt))
        {
            if (DateTime.TryParse(createdAt, out var dt))
            {
                // Six hours old gives 1 − 6/24 = 0.75; anything 24 hours or older scores 0, and a
                // timestamp in the future yields a value above 1 that the clamp brings back to 1.
                var age = DateTime.UtcNow - dt;
                // Fade linearly from 1.0 at creation to 0.0 after 24 hours
                return Math.Clamp(1.0 - (age.TotalHours / 24.0), 0.0, 1.0);
            }
        }

        // Default: moderate recency (no timestamp info)
        return 0.5;
    }

    private static double ComputeDependencyImpact(string itemIdentifier, IReadOnlyList<string> dependencyChain)
    {
        if (dependencyChain is null || dependencyChain.Count == 0)
            return 0.3; // base score for any item

        if (string.IsNullOrWhiteSpace(itemIdentifier))
            return 0.5;

        // Each chain entry containing the identifier, ignoring case, adds 0.2 to the 0.3 base, so
        // one match gives 0.5 and four or more reach the 1.0 cap; a blank identifier gets 0.5 only
        // when the chain is non-empty.
        var matches = dependencyChain.Count(d => d.Contains(itemIdentifier, StringComparison.OrdinalIgnoreCase));
        return Math.Clamp(0.3 + (matches * 0.2), 0.0, 1.0);
    }

    private static double ComputeValidationCriticality(ContextCategory category, IReadOnlyDictionary<string, string>? metadata)
    {
        // Scope files and diagnostics are inherently validation-critical
        if (category is ContextCategory.ScopeFiles or ContextCategory.Diagnostics)
            return 0.8;

        // The category check runs first, so a ScopeFiles or Diagnostics item stays at 0.8 even
        // when its metadata sets "validationRelevant" to true; other categories need that entry to
        // parse as true to score 0.9.
        if (metadata is not null
            && metadata.TryGetValue("validationRelevant", out var val)
            && bool.TryParse(val, out var isRelevant)
            && isRelevant)
            return 0.9;

        return 0.3;
    }

    /// <summary>
    /// A parseable "confidence" entry is clamped into 0.0 to 1.0, so "1.7" becomes 1.0; a missing
    /// or unparseable one gives 0.5.
    /// </summary>
    private static double ParseMetadataConfidence(IReadOnlyDictionary<string, string>? metadata)
    {
        if (metadata is not null
            && metadata.TryGetValue("confidence", out var val)
            && double.TryParse(val, out var confidence))
            return Math.Clamp(confidence, 0.0, 1.0);
        return 0.5;
    }

    // ── Compression strategies ──

    private static HashSet<string> TokenizeForRelevance(string value) =>
        new(Regex.Matches(value, @"[A-Za-z0-9_]{2,}").Select(m => m.Value), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This choice sets both the estimator kind and the characters-per-token ratio used by the
    /// reducers: 3 for the code categories, 4 for the others.
    /// </summary>
    private static ContentKind ResolveContentKind(ContextCategory category) =>
        category is ContextCategory.ScopeFiles or ContextCategory.Symbols or ContextCategory.DependencyImpact
            ? ContentKind.Code
            : ContentKind.English;

    private static string SummarizeContent(string content, ContextCategory category, int targetTokens)
    {
        var kind = ResolveContentKind(category);
        // Example: a 100-token target gives 300 characters for code and 400 for English.
        var maxChars = targetTokens * (kind == ContentKind.Code ? 3 : 4);

        if (content.Length <= maxChars)
            return content;

        // Keep the beginning (most important context)
        var keepChars = Math.Min(Math.Max(maxChars - 100, 50), content.Length);
        // Keeps 100 characters fewer than the limit to leave room for the marker, but never fewer
        // than 50, so for limits under 150 the kept text plus the marker can run past the target.
        var truncated = content.Substring(0, keepChars);
        // Counts the line breaks lost in the cut; content without line breaks reports 0 omitted
        // lines.
        var omittedLines = content.Count(c => c == '\n') - truncated.Count(c => c == '\n');

        var suffix = $"\n\n[--- {omittedLines} lines omitted by ContextOS summarization ---]";
        return truncated + suffix;
    }

    private static string CollapseContent(string content, ContextCategory category, int targetTokens)
    {
        // Input of three lines or fewer is returned unchanged, even when it is over the target.
        var lines = content.Split('\n');
        if (lines.Length <= 3)
            return content;

        var collapsed = new List<string>();
        string? lastLine = null;
        var dupCount = 0;

        foreach (var line in lines)
        {
            var normalized = line.Trim();
            // Only consecutive lines that are equal after trimming are merged, blank lines
            // included; the first line of each run is kept as written.
            if (normalized == lastLine)
            {
                dupCount++;
                continue;
            }

            // dupCount counts the whole run including the kept line, so "a", "a", "a", "b" yields
            // "a", a marker reporting 3, then "b".
            if (dupCount > 1)
                collapsed.Add($"  ... ({dupCount} duplicate lines collapsed)");

            collapsed.Add(line);
            lastLine = normalized;
            dupCount = 1;
        }

        // Flushes a run that reaches the end of the input, since the loop only writes a marker
        // when a different line follows.
        if (dupCount > 1)
            collapsed.Add($"  ... ({dupCount} duplicate lines collapsed)");

        var result = string.Join('\n', collapsed);
        var kind = ResolveContentKind(category);
        var estimatedTokens = TokenEstimator.Estimate(result, kind);

        // Collapsing alone may not reach the target, so the character cut finishes the job.
        if (estimatedTokens > targetTokens)
            result = TruncateToTokenBudget(result, targetTokens, kind);

        return result;
    }

    private static string SemanticConvertContent(string content, ContextCategory category, int targetTokens)
    {
        // For code: extract key structural elements (signatures, exports, types)
        // For text: extract key sentences
        if (string.IsNullOrEmpty(content)) return string.Empty;

        // Keeps declaration-like lines and comment or heading lines and drops everything else, so
        // the result can be empty when nothing matches.
        var lines = content.Split('\n');
        var keepLines = new List<string>();
        var inErrorBlock = false;

        foreach (var line in lines)
        {
            var trimmed = line.Trim();

            // Keep structural code elements
            if (Regex.IsMatch(trimmed, @"^\b(public|private|protected|internal|static|class|struct|interface|enum|record|def|function|async|Task|void|int|string|bool|var)\b"))
            {
                // A line starting with one of the keywords is kept only if it contains a
                // parenthesis, colon or brace, which skips bare statements such as a declaration
                // ending in a semicolon.
                if (trimmed.Contains('(') || trimmed.Contains(':') || trimmed.Contains('{'))
                {
                    keepLines.Add(line);
                    // After a kept line that opens a brace, only a lone closing brace is kept
                    // next; comment and heading lines are skipped until that brace or another kept
                    // declaration line ends the block.
                    inErrorBlock = trimmed.EndsWith('{');
                    continue;
                }
            }

            // Keep closing braces for structural integrity
            if (trimmed == "}" && inErrorBlock)
            {
                keepLines.Add(line);
                inErrorBlock = false;
                continue;
            }

            // For non-code: keep key sentences (simple heuristic)
            if (!inErrorBlock)
            {
                // Keep lines that look like headers or key points
                if (trimmed.StartsWith("//") || trimmed.StartsWith('#') || trimmed.StartsWith("///"))
                    keepLines.Add(line);
            }
        }

        var result = string.Join('\n', keepLines);
        var kind = ResolveContentKind(category);
        var tokens = TokenEstimator.Estimate(result, kind);

        // Keeping only structural lines may still exceed the target, so the same character cut is
        // applied.
        if (tokens > targetTokens)
            result = TruncateToTokenBudget(result, targetTokens, kind);

        return result;
    }

    private static string TruncateToTokenBudget(string content, int targetTokens, ContentKind kind)
    {
        if (string.IsNullOrEmpty(content) || targetTokens <= 0)
            return string.Empty;

        // Uses the same ratio as SummarizeContent: a 50-token English target allows 200
        // characters.
        var maxChars = targetTokens * (kind == ContentKind.Code ? 3 : 4);
        if (content.Length <= maxChars)
            return content;

        // Try to break at a line boundary
        var breakAt = content.LastIndexOf('\n', maxChars);
        // LastIndexOf searches backward from maxChars, so the cut lands on the last line break at
        // or before the limit; when there is none, or it is at position 0, the text is cut at
        // exactly maxChars.
        var cutPoint = breakAt > 0 ? breakAt : maxChars;

        // The marker is appended after the cut, so the returned text is slightly longer than
        // maxChars.
        return content[..cutPoint] + "\n[--- truncated by ContextOS ---]";
    }
}
