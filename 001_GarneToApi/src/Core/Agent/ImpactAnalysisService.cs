/*
 * Estimates how risky a requested code change is and which files it touches by combining a usage
 * search for one symbol with a dependency analysis. Keyword regexes run over the intent's
 * objective and original input. They decide whether analysis is needed, which symbol kinds and
 * which symbol to search for, and the risk level. Analyze first looks for a per-session cached
 * result. On a miss it runs both services, merges and de-duplicates their file paths, and stores
 * the result with the dependency impact back into that cache.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class ImpactAnalysisService : IImpactAnalysisService
{
    /// <summary>
    /// This pattern is used only by RequiresImpactAnalysis. Words such as dto, request, response or
    /// a bare endpoint are not in it, so those intents return false there even though
    /// ResolveRiskLevel still counts them.
    /// </summary>
    private static readonly Regex RiskyChangeRegex = new(
        @"\b(rename|renamed|signature|parameter|return\s+type|interface|contract|public\s+api|breaking\s+change|endpoint\s+signature|method\s+signature|api\s+contract)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// These three patterns feed ResolveRiskLevel. The first two can raise the level to high once
    /// any file is affected, while the third only reaches medium.
    /// </summary>
    private static readonly Regex InterfaceOrContractRegex = new(
        @"\b(interface|contract|dto|request|response)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex PublicApiRegex = new(
        @"\b(public\s+api|public\s+method|controller\s+action|endpoint|external\s+contract)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex RenameOrSignatureRegex = new(
        @"\b(rename|renamed|signature|parameter|return\s+type|method\s+signature)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts a single identifier between backticks; a qualified name such as `A.B` does not
    /// match, because a dot cannot come before the closing backtick.
    /// </summary>
    private static readonly Regex BacktickSymbolRegex = new(
        @"`(?<symbol>[A-Za-z_][A-Za-z0-9_]*)`",
        RegexOptions.Compiled);
    /// <summary>
    /// Both alternatives capture into the same group name, so Groups["symbol"] holds the identifier
    /// from whichever quote style occurs first in the text.
    /// </summary>
    private static readonly Regex QuotedSymbolRegex = new(
        "'(?<symbol>[A-Za-z_][A-Za-z0-9_]*)'|\"(?<symbol>[A-Za-z_][A-Za-z0-9_]*)\"",
        RegexOptions.Compiled);
    /// <summary>
    /// The optional words let "rename the method GetUser" and "rename GetUser" both capture
    /// GetUser.
    /// </summary>
    private static readonly Regex RenameSymbolRegex = new(
        @"\brename\s+(?:the\s+)?(?:method|class|interface|dto|constant|symbol|api)?\s*(?<symbol>[A-Za-z_][A-Za-z0-9_]*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly IUsageSearchService _usageSearchService;
    private readonly IDependencyAnalysisService _dependencyAnalysisService;
    private readonly IWorkspaceIntelligenceStateService _workspaceIntelligenceStateService;
    private readonly IAgentOptimizationPolicyService _optimizationPolicyService;
    private readonly ILogger<ImpactAnalysisService> _logger;

    public ImpactAnalysisService(
        IUsageSearchService usageSearchService,
        IDependencyAnalysisService dependencyAnalysisService,
        ILogger<ImpactAnalysisService> logger,
        IWorkspaceIntelligenceStateService? workspaceIntelligenceStateService = null,
        IAgentOptimizationPolicyService? optimizationPolicyService = null)
    {
        _usageSearchService = usageSearchService;
        _dependencyAnalysisService = dependencyAnalysisService;
        // Optional collaborators fall back to shared Null instances, so later calls need no null
        // checks.
        _workspaceIntelligenceStateService = workspaceIntelligenceStateService ?? NullWorkspaceIntelligenceStateService.Instance;
        _optimizationPolicyService = optimizationPolicyService ?? NullAgentOptimizationPolicyService.Instance;
        _logger = logger;
    }

    public bool RequiresImpactAnalysis(AgentIntent intent)
    {
        var probe = BuildRiskProbe(intent);
        return RiskyChangeRegex.IsMatch(probe);
    }

    public ImpactAnalysisResult Analyze(AgentIntent intent)
    {
        var cacheKey = BuildImpactCacheKey(intent);
        // A hit counts only when the entry actually holds an impact result; an entry without one
        // falls through to a full analysis and is overwritten at the end.
        if (_workspaceIntelligenceStateService.TryGetImpactCache(intent.SessionId, cacheKey, out var cached) &&
            cached.ImpactAnalysis is not null)
        {
            _optimizationPolicyService.RecordImpactCacheHit(intent.SessionId);
            // The caller gets a fresh copy with normalized paths, not the cached object itself.
            return CloneImpactAnalysis(cached.ImpactAnalysis);
        }
        var primarySymbol = ResolvePrimarySymbol(intent);
        var usageQuery = BuildUsageQuery(intent, primarySymbol);
        var usages = _usageSearchService.Search(usageQuery);
        var dependencyImpact = _dependencyAnalysisService.AnalyzeImpact(intent);

        // Paths are normalized and compared case-insensitively, so "Src\A.cs" and "src/a.cs" count
        // as one file.
        var directFiles = usages.Usages
            .Select(usage => NormalizePath(usage.FilePath))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Files already counted as direct usages are removed, so each file adds to only one of the
        // two totals that ResolveRiskLevel weighs.
        var transitiveFiles = dependencyImpact.DependentFiles
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Except(directFiles, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Order is primary, then direct, then transitive, and the cap of 48 applies after
        // de-duplication, so primary files are kept first when the list is cut.
        var mergedRecommended = dependencyImpact.PrimaryFiles
            .Concat(directFiles)
            .Concat(transitiveFiles)
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(48)
            .ToArray();

        var riskLevel = ResolveRiskLevel(intent, directFiles.Length, transitiveFiles.Length);
        _logger.LogInformation(
            "Impact analysis completed. symbol={Symbol} directUsages={DirectUsageCount} transitive={TransitiveCount} risk={RiskLevel}",
            usages.Symbol,
            directFiles.Length,
            transitiveFiles.Length,
            riskLevel);

        // The symbol reported by the usage search wins; the locally resolved one is used only when
        // the search returns a blank symbol.
        var result = new ImpactAnalysisResult
        {
            Symbol = string.IsNullOrWhiteSpace(usages.Symbol)
                ? primarySymbol
                : usages.Symbol,
            Usages = usages.Usages,
            RiskLevel = riskLevel,
            RecommendedFiles = mergedRecommended
        };
        _workspaceIntelligenceStateService.SetImpactCache(intent.SessionId, cacheKey, new WorkspaceImpactCacheEntry
        {
            DependencyImpact = dependencyImpact,
            ImpactAnalysis = result,
            ImpactedFiles = mergedRecommended
        });
        return result;
    }

    /// <summary>
    /// A blank symbol is sent as null rather than an empty string, and results are capped at 140
    /// usages.
    /// </summary>
    private static UsageSearchQuery BuildUsageQuery(AgentIntent intent, string symbol)
    {
        return new UsageSearchQuery
        {
            SessionId = intent.SessionId,
            Symbol = string.IsNullOrWhiteSpace(symbol) ? null : symbol,
            TargetPath = intent.TargetPath,
            IncludeKinds = ResolveIncludeKinds(intent),
            MaxUsages = 140
        };
    }

    /// <summary>
    /// Discovered files are normalized and sorted case-insensitively, so the same set listed in a
    /// different order yields the same key.
    /// </summary>
    private static string BuildImpactCacheKey(AgentIntent intent)
    {
        return string.Join("::",
            intent.TargetPath ?? string.Empty,
            intent.Objective ?? string.Empty,
            intent.OriginalInput ?? string.Empty,
            string.Join("|", intent.DiscoveredFiles
                .Select(NormalizePath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// A missing symbol defaults to empty and a missing risk level to "low"; usages whose path
    /// normalizes to blank are dropped.
    /// </summary>
    private static ImpactAnalysisResult CloneImpactAnalysis(ImpactAnalysisResult source)
    {
        return new ImpactAnalysisResult
        {
            Symbol = source.Symbol ?? string.Empty,
            RiskLevel = source.RiskLevel ?? "low",
            RecommendedFiles = source.RecommendedFiles
                .Select(NormalizePath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            Usages = source.Usages
                .Select(usage => new SymbolUsageEntry
                {
                    FilePath = NormalizePath(usage.FilePath),
                    SymbolName = usage.SymbolName,
                    UsageType = usage.UsageType,
                    StartLine = usage.StartLine,
                    EndLine = usage.EndLine
                })
                .Where(usage => !string.IsNullOrWhiteSpace(usage.FilePath))
                .ToArray()
        };
    }

    private static IReadOnlyList<string> ResolveIncludeKinds(AgentIntent intent)
    {
        var probe = BuildRiskProbe(intent);
        // Checks run in priority order and the first match wins. "const" is matched only as a
        // whole word, so words such as "construct" or "constructor" do not select the constant
        // and field kinds.
        if (probe.Contains("constant", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(probe, @"\bconst\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return ["constant", "field"];
        }

        if (probe.Contains("dto", StringComparison.OrdinalIgnoreCase)
            || probe.Contains("request", StringComparison.OrdinalIgnoreCase)
            || probe.Contains("response", StringComparison.OrdinalIgnoreCase))
        {
            return ["dto", "class", "interface"];
        }

        if (probe.Contains("interface", StringComparison.OrdinalIgnoreCase)
            || probe.Contains("contract", StringComparison.OrdinalIgnoreCase))
        {
            return ["interface", "class", "method"];
        }

        if (probe.Contains("method", StringComparison.OrdinalIgnoreCase)
            || probe.Contains("signature", StringComparison.OrdinalIgnoreCase)
            || probe.Contains("parameter", StringComparison.OrdinalIgnoreCase))
        {
            return ["method", "class", "interface"];
        }

        return ["method", "class", "interface", "dto", "constant"];
    }

    /// <summary>
    /// Sources are tried in a fixed order: the first backticked identifier, then the first quoted
    /// one, then the word after "rename", then the target file name without extension. The
    /// objective comes first in the probe, so its symbols win. Example: objective "rename
    /// `GetUser`" with target "src/UserService.cs" yields GetUser; with no symbol in the text it
    /// yields UserService.
    /// </summary>
    private static string ResolvePrimarySymbol(AgentIntent intent)
    {
        var probe = BuildRiskProbe(intent);

        var backtickMatch = BacktickSymbolRegex.Match(probe);
        if (backtickMatch.Success)
        {
            return backtickMatch.Groups["symbol"].Value;
        }

        var quotedMatch = QuotedSymbolRegex.Match(probe);
        if (quotedMatch.Success)
        {
            return quotedMatch.Groups["symbol"].Value;
        }

        var renameMatch = RenameSymbolRegex.Match(probe);
        if (renameMatch.Success)
        {
            return renameMatch.Groups["symbol"].Value;
        }

        var targetPath = intent.TargetPath;
        if (!string.IsNullOrWhiteSpace(targetPath))
        {
            return Path.GetFileNameWithoutExtension(targetPath) ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Rules are checked in order and the first match wins. Example: mentioning an interface with 1
    /// direct file gives high. Twenty direct files give high whatever the wording. Six direct and 0
    /// transitive files with no keywords give medium, and no keywords with fewer files give low.
    /// </summary>
    private static string ResolveRiskLevel(AgentIntent intent, int directUsageCount, int transitiveCount)
    {
        var probe = BuildRiskProbe(intent);
        var hasInterfaceOrContract = InterfaceOrContractRegex.IsMatch(probe);
        var hasPublicApi = PublicApiRegex.IsMatch(probe);
        var hasRenameOrSignature = RenameOrSignatureRegex.IsMatch(probe);

        if ((hasInterfaceOrContract || hasPublicApi) && (directUsageCount >= 1 || transitiveCount >= 1))
        {
            return "high";
        }

        if (directUsageCount >= 20 || transitiveCount >= 12)
        {
            return "high";
        }

        if (hasRenameOrSignature || directUsageCount >= 5 || transitiveCount >= 3)
        {
            return "medium";
        }

        return "low";
    }

    /// <summary>
    /// Null parts become empty, so every regex and substring check receives a string.
    /// </summary>
    private static string BuildRiskProbe(AgentIntent intent)
    {
        var objective = intent.Objective ?? string.Empty;
        var originalInput = intent.OriginalInput ?? string.Empty;
        return objective + "\n" + originalInput;
    }

    /// <summary>
    /// Example: " \src\A.cs " becomes "src/A.cs". Null or whitespace becomes empty, which every
    /// caller filters out.
    /// </summary>
    private static string NormalizePath(string path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().Replace('\\', '/').TrimStart('/');
    }
}
