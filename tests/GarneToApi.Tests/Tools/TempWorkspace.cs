/*
 * Test helper that creates a uniquely named folder under the system temp path and fills it with
 * files given as forward-slash relative paths. It then reads and writes through those same paths.
 * Dispose tears down the whole tree.
 */
namespace GarneToApi.Tests.Tools;

/// <summary>A throwaway folder with the given files, removed on dispose.</summary>
internal sealed class TempWorkspace : IDisposable
{
    public TempWorkspace(params (string Path, string Content)[] files)
    {
        // The "N" format gives 32 hex digits with no hyphens, so each instance gets its own root
        // even when tests run in parallel.
        Root = Path.Combine(Path.GetTempPath(), "garneto-tools-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        foreach (var (path, content) in files)
        {
            Write(path, content);
        }
    }

    public string Root { get; }

    /// <summary>
    /// Turns '/' into the platform separator so callers can write paths the same way on every OS.
    /// </summary>
    public string FullPath(string relativePath) => Path.Combine(Root, relativePath.Replace('/', Path.DirectorySeparatorChar));

    public void Write(string relativePath, string content)
    {
        var full = FullPath(relativePath);
        // Creates any missing parent folders first, so nested paths such as "src/Prices.cs" need
        // no setup.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
    }

    public string Read(string relativePath) => File.ReadAllText(FullPath(relativePath));

    public void Dispose()
    {
        // An IOException during cleanup is swallowed so that a file still held open does not fail
        // the test that used the workspace.
        try
        {
            foreach (var file in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
            {
                // Clears read-only attributes first, because Directory.Delete fails on read-only
                // files on Windows.
                File.SetAttributes(file, FileAttributes.Normal);
            }

            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
