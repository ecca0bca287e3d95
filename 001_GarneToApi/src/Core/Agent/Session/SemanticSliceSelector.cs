using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Core.Agent.Memory;
using GarneTo.Api.Core.Agent.Workspace;

namespace GarneTo.Api.Core.Agent.Session;

public sealed class SemanticSliceSelector
{
    private readonly ISemanticProjectMemory _semanticProjectMemory;
    private readonly IAgentMemoryService _memoryService;
    private readonly ILogger<SemanticSliceSelector> _logger;

    /// <summary>
    /// Passed to GetSlice, where it is clamped to 1–50. It also caps additions from prior findings,
    /// but not additions of checkpoint scoped files.
    /// </summary>
    private const int MaxRelevantFiles = 20;

    public SemanticSliceSelector(
        ISemanticProjectMemory semanticProjectMemory,
        IAgentMemoryService memoryService,
        ILogger<SemanticSliceSelector> logger)
    {
        _semanticProjectMemory = semanticProjectMemory;
        _memoryService = memoryService;
        _logger = logger;
    }

    /// <summary>
    /// Selects a relevant workspace subset for the given session/checkpoint context.
    /// Combines semantic memory slices with persisted file summaries and hydrates
    /// prior investigation context so the planner and patch engine know what to focus on.
    /// </summary>
    public SemanticWorkspaceSlice? SelectSlice(
        string workspaceRoot,
        SessionContextRecord? sessionContext,
        InvestigationCheckpointRecord? activeCheckpoint,
        ContinuationMode continuationMode)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return null;
        }

        // Skip selection when there is no meaningful continuation context
        if (continuationMode == ContinuationMode.NewTask)
        {
            return null;
        }

        try
        {
            // Build a search query from available context
            var searchQuery = BuildSearchQuery(sessionContext, activeCheckpoint, continuationMode);
            if (string.IsNullOrWhiteSpace(searchQuery))
            {
                return null;
            }

            // Enrich the search query with terms from prior investigation findings
            var enrichedQuery = EnrichQueryWithMemoryFindings(searchQuery);

            // 1) Get the base semantic memory slice from SemanticProjectMemory
            var slice = _semanticProjectMemory.GetSlice(workspaceRoot, enrichedQuery, MaxRelevantFiles);

            // 2) Add member names from the checkpoint's investigation sections
            var symbols = new List<string>(slice.RelevantSymbols);
            if (activeCheckpoint?.Investigation?.Sections is { Count: > 0 })
            {
                foreach (var section in activeCheckpoint.Investigation.Sections)
                {
                    if (section.Members is { Count: > 0 })
                    {
                        foreach (var member in section.Members)
                        {
                            if (!string.IsNullOrWhiteSpace(member.Name))
                            {
                                symbols.Add(member.Name);
                            }
                        }
                    }
                }
            }

            // 3) Hydrate prior investigation findings from the agent memory service
            var priorFindings = _memoryService.Query(new AgentMemoryQuery
            {
                Category = "investigation_finding",
                SearchText = searchQuery,
                MaxResults = 5,
                MinConfidence = 0.3
            });

            // Merge paths from prior findings into symbols if not already present
            foreach (var finding in priorFindings)
            {
                // File paths are deliberately mixed into the symbol list, so RelevantSymbols can
                // hold paths as well as member names.
                if (!string.IsNullOrWhiteSpace(finding.SourceFile) &&
                    !symbols.Contains(finding.SourceFile, StringComparer.OrdinalIgnoreCase))
                {
                    symbols.Add(finding.SourceFile);
                }
            }

            // 4) Start from the relevant files of the semantic memory slice
            var enrichedFiles = new List<WorkspaceFileEntry>(slice.RelevantFiles);

            // 4b) Also enrich scoped files from checkpoint (files carried forward
            //     from the prior run should always appear in relevant files)
            if (activeCheckpoint?.ScopedFiles is { Count: > 0 })
            {
                var existingPaths = new HashSet<string>(
                    enrichedFiles.Select(f => f.Path),
                    StringComparer.OrdinalIgnoreCase);

                foreach (var scopedFile in activeCheckpoint.ScopedFiles)
                {
                    if (!string.IsNullOrWhiteSpace(scopedFile) && !existingPaths.Contains(scopedFile))
                    {
                        var fileSummary = _semanticProjectMemory.GetFileSummary(workspaceRoot, scopedFile);
                        enrichedFiles.Add(new WorkspaceFileEntry
                        {
                            Path = scopedFile,
                            Summary = fileSummary?.Summary ?? "Previously scoped file from checkpoint.",
                            Symbols = fileSummary?.Symbols ?? Array.Empty<string>()
                        });
                        existingPaths.Add(scopedFile);
                    }
                }
            }

            // 4c) Enrich files referenced by prior investigation findings
            var existingPathsForMemory = new HashSet<string>(
                enrichedFiles.Select(f => f.Path),
                StringComparer.OrdinalIgnoreCase);

            foreach (var finding in priorFindings)
            {
                if (!string.IsNullOrWhiteSpace(finding.SourceFile) &&
                    !existingPathsForMemory.Contains(finding.SourceFile) &&
                    enrichedFiles.Count < MaxRelevantFiles)
                {
                    var fileSummary = _semanticProjectMemory.GetFileSummary(workspaceRoot, finding.SourceFile);
                    var contextSnippet = "Referenced in prior finding: " + finding.Value;
                    if (contextSnippet.Length > 200)
                    {
                        // Cuts the text to 200 characters plus "...", 203 in all. The cut counts
                        // the prefix, so only about 170 characters of the finding itself are kept.
                        contextSnippet = contextSnippet[..200] + "...";
                    }

                    enrichedFiles.Add(new WorkspaceFileEntry
                    {
                        Path = finding.SourceFile,
                        Summary = fileSummary?.Summary ?? contextSnippet,
                        Symbols = fileSummary?.Symbols ?? Array.Empty<string>()
                    });
                    existingPathsForMemory.Add(finding.SourceFile);
                }
            }

            _logger.LogDebug(
                "Selected semantic workspace slice. searchQuery={SearchQuery} enrichedQuery={EnrichedQuery} files={FileCount} symbols={SymbolCount} memoryFindings={MemoryFindings} fromCache={FromCache}",
                searchQuery,
                enrichedQuery,
                enrichedFiles.Count,
                symbols.Count,
                priorFindings.Count,
                slice.FromCache);

            return new SemanticWorkspaceSlice
            {
                RelevantFiles = enrichedFiles,
                RelevantSymbols = symbols.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                ArchitectureSummary = slice.ArchitectureSummary,
                RelevantCommands = slice.RelevantCommands,
                FromCache = slice.FromCache
            };
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Failed to select semantic workspace slice. workspaceRoot={WorkspaceRoot}",
                workspaceRoot);

            return null;
        }
    }

    /// <summary>
    /// Builds the base search query from available context signals, varying by
    /// continuation mode so the semantic retrieval reflects what the run needs.
    /// </summary>
    private static string? BuildSearchQuery(
        SessionContextRecord? sessionContext,
        InvestigationCheckpointRecord? activeCheckpoint,
        ContinuationMode continuationMode)
    {
        // ArtifactUpdate: focus on the original artifact that needs updating
        if (continuationMode == ContinuationMode.ArtifactUpdate)
        {
            // The original objective comes first, so an artifact update searches for what produced
            // the artifact, not for the follow-up request.
            return activeCheckpoint?.OriginalObjective ??
                   activeCheckpoint?.ContinuationObjective ??
                   sessionContext?.ActiveObjective ??
                   string.Empty;
        }

        // ActiveContinuation: the current objective is what matters
        if (continuationMode is ContinuationMode.ActiveContinuation)
        {
            return sessionContext?.ActiveObjective ?? string.Empty;
        }

        // BranchFromPrior: the branched continuation focus
        if (continuationMode == ContinuationMode.BranchFromPrior)
        {
            return activeCheckpoint?.ContinuationObjective ?? string.Empty;
        }

        // Default: current objective
        return sessionContext?.ActiveObjective ?? string.Empty;
    }

    /// <summary>
    /// Enriches the search query with terms from prior investigation findings,
    /// so the semantic retrieval focuses on what was previously relevant.
    /// </summary>
    private string EnrichQueryWithMemoryFindings(string baseQuery)
    {
        try
        {
            var findings = _memoryService.Query(new AgentMemoryQuery
            {
                Category = "investigation_finding",
                SearchText = baseQuery,
                MaxResults = 3,
                MinConfidence = 0.3
            });

            if (findings.Count == 0)
            {
                return baseQuery;
            }

            var additionalTerms = new List<string>();
            foreach (var finding in findings)
            {
                // Extract file names and path segments that provide disambiguation
                if (!string.IsNullOrWhiteSpace(finding.SourceFile))
                {
                    var fileName = Path.GetFileNameWithoutExtension(finding.SourceFile);
                    // Names of two characters or fewer are dropped as too vague to narrow the
                    // search.
                    if (!string.IsNullOrWhiteSpace(fileName) && fileName.Length > 2)
                    {
                        additionalTerms.Add(fileName);
                    }
                }

                // Extract up to five meaningful words from the finding value as keywords
                if (!string.IsNullOrWhiteSpace(finding.Value))
                {
                    var words = finding.Value
                        .Split(new[] { ' ', ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(w => w.Length > 3 && !w.All(char.IsDigit))
                        .Take(5);

                    additionalTerms.AddRange(words);
                }
            }

            if (additionalTerms.Count == 0)
            {
                return baseQuery;
            }

            // Append deduplicated additional terms
            var uniqueTerms = additionalTerms
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(t => !baseQuery.Contains(t, StringComparison.OrdinalIgnoreCase))
                .Take(5)
                .ToArray();

            var enriched = string.Join(" ", uniqueTerms);
            return string.IsNullOrWhiteSpace(enriched)
                ? baseQuery
                : baseQuery + " " + enriched;
        }
        catch
        {
            // If the memory service fails, fall back to the base query silently
            return baseQuery;
        }
    }
}
