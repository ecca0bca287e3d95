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
    /// The worker's own data folder under the local application data folder, created on first use.
    /// </summary>
    public static string DefaultDataDirectory()
    {
        var directory = Path.Combine(LocalApplicationData(), "GarneTo");
        Directory.CreateDirectory(directory);
        return directory;
    }
}
