using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Works out which workspace files a repository-scoped request reaches. Paths the request names win;
/// otherwise the repository index is asked (refreshed once when nothing matches, if allowed), and the
/// file-name search fallback is tried when the index finds nothing or more than one equally good file.
/// Several equally good files, capped at MaxAmbiguousCandidates, are put back to the person as a
/// question; a request that names no file reaches the whole matched set and is planned first.
/// </summary>
public sealed partial class AgentScopeResolutionService(
    IFileDiscoveryService discovery,
    IRepositoryIndexService index,
    IScopeFileSearchFallbackResolver fallback,
    IOptions<ScopeResolutionOptions> options,
    ILogger<AgentScopeResolutionService> logger) : IAgentScopeResolutionService
{
    private const int MaxDiscoveredFiles = 12;

    public AgentScopeDecision Resolve(AgentScopeResolutionRequest request)
    {
        var settings = options.Value;
        var taskType = request.TaskType ?? TaskType.Modify;
        var named = request.ScopedPaths.Append(request.TargetPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!.Replace('\\', '/').Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (named.Length > 0)
            return Decision(named, 1.0, taskType);

        var workspace = request.Context?.WorkspaceRoot;
        var indexed = Discover(request.Input, workspace);
        if (indexed is { Count: 0 } && settings.EnableIndexRefreshOnNoMatch)
        {
            index.RefreshAsync().GetAwaiter().GetResult();
            indexed = Discover(request.Input, workspace);
        }
        var matches = indexed ?? [];

        var best = matches.Count == 0 ? 0 : matches.Max(match => match.Score);
        var top = matches.Where(match => match.Score >= best).Select(match => match.Path).ToArray();
        var token = FileToken(request.Input, request.PreferredExtension);
        // A file the request spells out that none of the matches is: the file-name search decides.
        var spelled = token is null ? null : Regex.Match(request.Input ?? string.Empty, @"[\w\-./]*" + Regex.Escape(token)).Value.TrimStart('.', '/');
        // A match is the spelled file where its path ends with what the request spells (lib/a.py is not a.py).
        bool IsSpelled(string path) => ("/" + path.Replace('\\', '/')).EndsWith("/" + spelled, StringComparison.OrdinalIgnoreCase);
        var namedPath = token is null || top.Any(IsSpelled) ? null : spelled;
        if (!string.IsNullOrWhiteSpace(workspace) && token is not null &&
            ((matches.Count == 0 && (settings.EnablePowerShellFallback || indexed is null)) || (top.Length > 1 && settings.EnablePowerShellFallbackOnAmbiguous) || !string.IsNullOrEmpty(namedPath)))
        {
            var found = fallback.SearchByToken(token, workspace, settings.PowerShellSearchTimeoutMs);
            logger.LogInformation("Scope file search for {Token}: {Count} candidate(s), reason {Reason}", token, found.Candidates.Count, found.Reason ?? "none");
            if (found.ResolvedPath is not null && (string.IsNullOrEmpty(namedPath) || IsSpelled(found.ResolvedPath)))
                return Decision([found.ResolvedPath], 0.9, taskType);
            // A named file the workspace does not hold yet is the one a change creates, where the request spells it.
            if (!string.IsNullOrEmpty(namedPath) && !found.Candidates.Any(IsSpelled) && taskType == TaskType.Modify)
                return Decision([namedPath], 0.9, taskType);
            if (matches.Count == 0 && found.Candidates.Count > 0)
                top = found.Candidates.ToArray();
        }

        if (top.Length > 1 && token is not null)
        {
            // A path the request spells out whole names one of them.
            if (top.FirstOrDefault(path => path.Equals(spelled, StringComparison.OrdinalIgnoreCase)) is { } spelledPath)
                return Decision([spelledPath], 1.0, taskType);
            var candidates = top.Take(Math.Max(1, settings.MaxAmbiguousCandidates)).ToArray();
            return new AgentScopeDecision
            {
                Files = candidates,
                Confidence = best > 0 ? best / top.Length : 0.3,
                NeedsClarification = true,
                ClarificationMessage = "Several files match \"" + token + "\": " + string.Join(", ", candidates) + ". Which one do you mean?",
                ResolvedTaskType = taskType
            };
        }

        if (top.Length == 0 && matches.Count == 0)
            return new AgentScopeDecision { IsBroadRequest = true, RequiresPlan = true, ResolvedTaskType = taskType };

        // No file named: the request spans what the index matched, and is planned before edits.
        var files = token is null ? matches.Select(match => match.Path).Take(MaxDiscoveredFiles).ToArray() : top;
        return new AgentScopeDecision
        {
            Files = files,
            Confidence = best,
            IsBroadRequest = token is null,
            RequiresPlan = token is null || files.Length > 1,
            FolderPath = token is null ? CommonFolder(files) : null,
            ResolvedTaskType = taskType
        };
    }

    private static AgentScopeDecision Decision(IReadOnlyList<string> files, double confidence, TaskType taskType) => new()
    {
        Files = files,
        Confidence = confidence,
        RequiresPlan = files.Count > 1,
        ResolvedTaskType = taskType
    };

    /// <summary>
    /// The index covers one root; when that is not this workspace it can't answer (null), and the
    /// file-name search is the only source.
    /// </summary>
    private IReadOnlyList<FileDiscoveryMatch>? Discover(string input, string? workspace)
    {
        var root = index.GetSnapshot().RootPath;
        if (!string.IsNullOrWhiteSpace(workspace) && !string.IsNullOrWhiteSpace(root) &&
            !string.Equals(Path.GetFullPath(workspace).TrimEnd('/', '\\'), Path.GetFullPath(root).TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase))
            return null;
        return discovery.Discover(input, MaxDiscoveredFiles).Files;
    }

    /// <summary>A file name the request spells out (name.ext), else a CamelCase identifier.</summary>
    private static string? FileToken(string input, string? preferredExtension)
    {
        var file = FileNamePattern().Match(input ?? string.Empty);
        if (file.Success) return file.Value;
        var identifier = IdentifierPattern().Match(input ?? string.Empty);
        return identifier.Success ? identifier.Value + (preferredExtension ?? string.Empty) : null;
    }

    private static string? CommonFolder(IReadOnlyList<string> files)
    {
        if (files.Count == 0) return null;
        var folder = Path.GetDirectoryName(files[0])?.Replace('\\', '/') ?? string.Empty;
        while (folder.Length > 0 && !files.All(file => file.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)))
            folder = Path.GetDirectoryName(folder)?.Replace('\\', '/') ?? string.Empty;
        return folder.Length == 0 ? null : folder;
    }

    [GeneratedRegex(@"\b[\w\-]+\.[A-Za-z]{1,8}\b")]
    private static partial Regex FileNamePattern();

    [GeneratedRegex(@"\b[A-Z][a-z0-9]+(?:[A-Z][a-z0-9]+)+\b")]
    private static partial Regex IdentifierPattern();
}
