using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using GarneTo.Api.Core.Agent.Modes;

namespace GarneTo.Api.Core.Agent.Customization;

/// <summary>A workspace's custom modes and rule files; empty when it has none.</summary>
public sealed record WorkspaceCustomizationSnapshot
{
    public IReadOnlyList<ModeConfig> ModeOverrides { get; init; } = [];

    /// <summary>Rule file names directly under .misato/rules/.</summary>
    public IReadOnlyList<string> GlobalRuleFiles { get; init; } = [];

    /// <summary>Mode id to its rule file names under .misato/rules/{modeId}/.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> ModeRuleFiles { get; init; } = new Dictionary<string, IReadOnlyList<string>>();
}

public static class CustomizationPaths
{
    public const string FolderName = ".misato";

    public static string GetMisaToRoot(string workspaceRoot) => Path.Combine(workspaceRoot, FolderName);

    /// <summary>The standalone modes file, .misato/modes.json.</summary>
    public static string GetModesFile(string workspaceRoot) => Path.Combine(GetMisaToRoot(workspaceRoot), "modes.json");
}

/// <summary>
/// Reads mode overrides from a modes file: a JSON array of modes. A missing or malformed file gives
/// no overrides, and modes without a slug are dropped.
/// </summary>
public sealed class ModeOverrideLoader
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ILogger<ModeOverrideLoader> _logger;

    public ModeOverrideLoader(ILogger<ModeOverrideLoader>? logger = null)
    {
        _logger = logger ?? NullLogger<ModeOverrideLoader>.Instance;
    }

    public async Task<IReadOnlyList<ModeConfig>> LoadAsync(string modesFile, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var stream = File.OpenRead(modesFile);
            var modes = await JsonSerializer.DeserializeAsync<List<ModeConfig>>(stream, JsonOptions, cancellationToken);
            return modes?.Where(mode => !string.IsNullOrWhiteSpace(mode.Slug)).ToArray() ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(ex, "Failed to read mode overrides from {Path}", modesFile);
            return [];
        }
    }
}
