using System.Text.Json;
using GarneTo.Api.Core.Agent.Modes;
using GarneTo.Api.Core.Agent.Prompts;

namespace GarneTo.Api.Core.Agent.Customization;

/// <summary>
/// Enumerates a workspace's <c>.misato/</c> folder and assembles a
/// <see cref="WorkspaceCustomizationSnapshot"/>. It only reads the filesystem;
/// callers decide what to do with the snapshot.
///
/// Missing folders, files, or optional fields yield a safe default
/// snapshot rather than an exception, so opening a repository that has no
/// custom guidance is a no-op.
/// </summary>
public sealed class WorkspaceCustomizationLoader
{
    private readonly ModeOverrideLoader _modeOverrideLoader;
    private readonly ILogger<WorkspaceCustomizationLoader> _logger;

    public WorkspaceCustomizationLoader(
        ModeOverrideLoader modeOverrideLoader,
        ILogger<WorkspaceCustomizationLoader> logger)
    {
        _modeOverrideLoader = modeOverrideLoader;
        _logger = logger;
    }

    /// <summary>
    /// Returns an empty snapshot when .misato is absent; the three parts are read independently,
    /// so a failure in one still leaves the others populated.
    /// </summary>
    public async Task<WorkspaceCustomizationSnapshot> LoadAsync(
        string workspaceRoot, CancellationToken cancellationToken = default)
    {
        var misaToRoot = CustomizationPaths.GetMisaToRoot(workspaceRoot);
        if (!Directory.Exists(misaToRoot))
        {
            _logger.LogDebug("No .misato directory found at {Path}", misaToRoot);
            return new WorkspaceCustomizationSnapshot();
        }

        // Each helper catches and logs its own errors, so this method only throws if cancellation
        // surfaces through the file read.
        var modeOverrides = await LoadModeOverridesAsync(misaToRoot, cancellationToken);
        var globalRuleFiles = DiscoverGlobalRuleFiles(misaToRoot);
        var modeRuleFiles = DiscoverModeRuleFiles(misaToRoot);

        return new WorkspaceCustomizationSnapshot
        {
            ModeOverrides = modeOverrides,
            GlobalRuleFiles = globalRuleFiles,
            ModeRuleFiles = modeRuleFiles
        };
    }

    /// <summary>
    /// Tries the single customization.json first, then falls back to the
    /// standalone modes file.
    /// </summary>
    private async Task<IReadOnlyList<ModeConfig>> LoadModeOverridesAsync(
        string misaToRoot, CancellationToken cancellationToken)
    {
        // customization.json wins only when it lists at least one mode override; an empty list, a
        // null deserialization or a parse error all fall through to the modes file.
        var customizationFile = Path.Combine(misaToRoot, "customization.json");
        if (File.Exists(customizationFile))
        {
            try
            {
                var raw = await File.ReadAllTextAsync(customizationFile, cancellationToken);
                var file = JsonSerializer.Deserialize<CustomizationFile>(
                    raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (file?.ModeOverrides is { Count: > 0 })
                    return file.ModeOverrides;
            }
            catch (Exception ex)
            {
                // Parse failures are logged, not rethrown, so a malformed file degrades to the
                // modes-file fallback. Cancellation during the read is also caught here.
                _logger.LogWarning(ex, "Failed to parse customization.json at {Path}", customizationFile);
            }
        }

        // The modes file path is resolved from the workspace root (the parent of .misato), not
        // from .misato itself.
        var modesFile = CustomizationPaths.GetModesFile(
            Path.GetDirectoryName(misaToRoot) ?? misaToRoot);
        if (File.Exists(modesFile))
            return await _modeOverrideLoader.LoadAsync(modesFile, cancellationToken);

        return Array.Empty<ModeConfig>();
    }

    private IReadOnlyList<string> DiscoverGlobalRuleFiles(string misaToRoot)
    {
        var rulesDir = Path.Combine(misaToRoot, "rules");
        if (!Directory.Exists(rulesDir))
            return Array.Empty<string>();

        try
        {
            // Returns names relative to rules/, so each entry is a bare file name; dot-prefixed
            // entries such as .gitkeep are dropped. Subfolders are handled by
            // DiscoverModeRuleFiles.
            return Directory.GetFiles(rulesDir, "*.*", SearchOption.TopDirectoryOnly)
                .Select(f => Path.GetRelativePath(rulesDir, f))
                .Where(f => !f.StartsWith(".", StringComparison.Ordinal))
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to enumerate global rule files in {Path}", rulesDir);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Discovers .misato/rules/{modeId}/ subfolders and maps each mode ID
    /// to its rule file paths (relative to rules/{modeId}/).
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<string>> DiscoverModeRuleFiles(string misaToRoot)
    {
        var rulesDir = Path.Combine(misaToRoot, "rules");
        if (!Directory.Exists(rulesDir))
            return new Dictionary<string, IReadOnlyList<string>>();

        var result = new Dictionary<string, IReadOnlyList<string>>();

        try
        {
            // Each subdirectory of rules/ is a candidate mode folder
            foreach (var modeDir in Directory.GetDirectories(rulesDir))
            {
                var modeId = Path.GetFileName(modeDir);
                // Dot-prefixed folders are skipped so hidden directories never become mode IDs.
                if (string.IsNullOrEmpty(modeId) || modeId.StartsWith("."))
                    continue;

                var files = Directory.GetFiles(modeDir, "*.*", SearchOption.TopDirectoryOnly)
                    .Select(f => Path.GetRelativePath(modeDir, f))
                    .Where(f => !f.StartsWith(".", StringComparison.Ordinal))
                    .ToList();

                // Mode folders with no visible files are omitted rather than mapped to an empty
                // list.
                if (files.Count > 0)
                    result[modeId] = files;
            }
        }
        catch (Exception ex)
        {
            // An error part-way through keeps the modes already collected, so the result can be
            // partial.
            _logger.LogWarning(ex, "Failed to enumerate mode-scoped rule files in {Path}", rulesDir);
        }

        return result;
    }

    /// <summary>
    /// Shape of the optional .misato/customization.json file. Kept private
    /// to this loader: callers consume the normalized snapshot instead.
    /// </summary>
    private sealed record CustomizationFile
    {
        public IReadOnlyList<ModeConfig>? ModeOverrides { get; init; }

        /// <summary>
        /// Relative paths (from .misato/) of rule files that always apply.
        /// </summary>
        public IReadOnlyList<string>? GlobalRulePaths { get; init; }

        /// <summary>
        /// Per-mode relative paths (from .misato/) of rule files, e.g.
        /// "ask": ["rules/ask/look-things-up.md"].
        /// </summary>
        public Dictionary<string, IReadOnlyList<string>>? ModeRulePaths { get; init; }

        /// <summary>
        /// Optional workspace-level switch for skill loading.
        /// </summary>
        public bool? SkillsEnabled { get; init; }
    }
}
