/*
 * Every call reads the file afresh under one lock, so Get and Save never interleave within this
 * instance. Save rereads all modes, checks the version, then rewrites the whole file through a
 * temporary file, leaving the other mode's settings untouched.
 */
using System.Text.Json;
using GarneTo.Api.Core.Agent.Approval;

namespace GarneTo.Api.Infrastructure.Persistence;

/// <summary>
/// Approval settings per experience mode ("simple", the default, or "dev") in one JSON file
/// (approval-settings.json in the worker's data folder). Each save bumps the version; a save
/// against another version than the stored one is refused.
/// </summary>
public sealed class FileApprovalSettingsStore(string? path = null) : IApprovalSettingsStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _path = path ?? Path.Combine(WorkerDataPaths.DefaultDataDirectory(), "approval-settings.json");
    private readonly object _gate = new();

    public ApprovalSettings Get(string? experienceMode)
    {
        var mode = Mode(experienceMode);
        lock (_gate)
        {
            // A mode never saved gets a new ApprovalSettings.
            return Read().GetValueOrDefault(mode) ?? new ApprovalSettings();
        }
    }

    public ApprovalSettingsSaveResult Save(string? experienceMode, int expectedVersion, ApprovalSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var mode = Mode(experienceMode);
        lock (_gate)
        {
            var all = Read();
            var current = all.GetValueOrDefault(mode) ?? new ApprovalSettings();
            // Example: with version 3 stored, a save expecting 3 is kept as version 4; one
            // expecting 2 is refused and gets the version-3 settings back to retry from.
            if (current.Version != expectedVersion)
            {
                return new ApprovalSettingsSaveResult(false, current);
            }

            // The version on the incoming settings is ignored; the stored one plus one replaces
            // it.
            var saved = settings with { Version = current.Version + 1 };
            all[mode] = saved;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(all, Json));
            File.Move(temporary, _path, overwrite: true);
            return new ApprovalSettingsSaveResult(true, saved);
        }
    }

    private static string Mode(string? experienceMode)
    {
        // Blank or null means simple; otherwise the mode is trimmed and lower-cased, so " Dev "
        // becomes dev, and any other mode throws.
        var mode = string.IsNullOrWhiteSpace(experienceMode) ? "simple" : experienceMode.Trim().ToLowerInvariant();
        return mode is "simple" or "dev"
            ? mode
            : throw new ArgumentException($"Unknown experience mode '{experienceMode}'; use simple or dev.", nameof(experienceMode));
    }

    private Dictionary<string, ApprovalSettings> Read()
        => File.Exists(_path)
            ? JsonSerializer.Deserialize<Dictionary<string, ApprovalSettings>>(File.ReadAllText(_path), Json) ?? new()
            : new();
}
