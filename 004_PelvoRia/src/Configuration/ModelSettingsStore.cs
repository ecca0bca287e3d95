using System.Text.Json;
using GarneTo.Contracts.Worker;

namespace PelvoRia.Configuration;

/// <summary>
/// The CLI's saved model settings: settings.json in the CLI's home folder. A missing file reads as
/// the defaults; saving writes the whole document.
/// </summary>
public sealed class ModelSettingsStore(string? filePath = null)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string FilePath { get; } = filePath ?? Path.Combine(CliHome(), "settings.json");

    /// <summary>
    /// GARNETO_CLI_HOME when set, else .garneto in the user's home folder.
    /// </summary>
    public static string CliHome()
        => Environment.GetEnvironmentVariable("GARNETO_CLI_HOME") is { Length: > 0 } home
            ? home
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".garneto");

    public async Task<WorkerModelSettings> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(FilePath)) return new WorkerModelSettings();
        try
        {
            return JsonSerializer.Deserialize<WorkerModelSettings>(await File.ReadAllTextAsync(FilePath, cancellationToken), Json)
                ?? new WorkerModelSettings();
        }
        catch (JsonException exception)
        {
            throw new App.CliUsageException($"{FilePath} is not valid settings JSON: {exception.Message}");
        }
    }

    public async Task SaveAsync(WorkerModelSettings settings, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        await File.WriteAllTextAsync(FilePath, CliModelSettings.JsonText(settings), cancellationToken);
    }
}
