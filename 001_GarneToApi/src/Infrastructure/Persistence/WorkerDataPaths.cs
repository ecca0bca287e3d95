namespace GarneTo.Api.Infrastructure.Persistence;

/// <summary>
/// Where the worker keeps its per-user data (caches, state, queues), outside any workspace.
/// </summary>
public static class WorkerDataPaths
{
    /// <summary>
    /// The user's local application data folder; the temp folder when the platform names none.
    /// </summary>
    public static string LocalApplicationData()
    {
        var folder = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create);
        return string.IsNullOrWhiteSpace(folder) ? Path.GetTempPath() : folder;
    }

    /// <summary>
    /// The worker's own data folder, created on first use: GARNETO_DATA_ROOT when the command line
    /// that started the worker set it, else GarneTo under the local application data folder.
    /// </summary>
    public static string DefaultDataDirectory()
    {
        var configured = Environment.GetEnvironmentVariable("GARNETO_DATA_ROOT");
        var directory = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(LocalApplicationData(), "GarneTo")
            : Path.GetFullPath(configured.Trim());
        Directory.CreateDirectory(directory);
        return directory;
    }
}
