using GarneTo.Api.Infrastructure.Persistence;

namespace GarneTo.Api.Infrastructure.Storage;

/// <summary>
/// Storage folders of a worker: under its content root when one is given, else under the per-user
/// data folder. Each folder is created on first use.
/// </summary>
public static class WorkerStoragePaths
{
    public static string Root(string? contentRoot = null)
        => Create(string.IsNullOrWhiteSpace(contentRoot)
            ? WorkerDataPaths.DefaultDataDirectory()
            : Path.Combine(Path.GetFullPath(contentRoot), "App_Data"));

    public static string Logs(string? contentRoot = null)
        => Create(Path.Combine(Root(contentRoot), "Logs"));

    public static string LogsSubdirectory(string? contentRoot, string name)
        => Create(Path.Combine(Logs(contentRoot), name));

    private static string Create(string directory)
    {
        Directory.CreateDirectory(directory);
        return directory;
    }
}
