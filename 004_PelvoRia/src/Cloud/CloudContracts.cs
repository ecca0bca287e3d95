/*
 * Declares the interfaces for cloud sign-in: a device sign-in and token-refresh client, a
 * credential store, a browser opener and a delay. It also provides a file-backed credential store
 * and a process-based browser opener. CliCredentialStore reads, writes and deletes one JSON file
 * of account tokens. Its default location is credentials.json under ModelSettingsStore.CliHome(),
 * so it shares that folder with the saved settings. ProcessDeviceBrowser starts the platform's URL
 * opener and ignores launch failures.
 */
using System.Diagnostics;
using System.Text.Json;
using PelvoRia.Worker;

namespace PelvoRia.Cloud;

public enum CloudTokenPollStatus
{
    Pending,
    Complete
}

public sealed class CloudAuthenticationException(string message) : Exception(message);

public interface ICliCloudAuthenticator
{
    Task<bool> LoginAsync(WorkerClient worker, TextWriter output, CancellationToken cancellationToken);
    Task<bool> EnsureWorkerSessionAsync(WorkerClient worker, CancellationToken cancellationToken);
}

public interface ICloudAuthClient
{
    Task<CloudDeviceStart> StartDeviceSignInAsync(CancellationToken cancellationToken);
    Task<CloudTokenPoll> PollDeviceTokenAsync(string deviceCode, CancellationToken cancellationToken);
    Task<CloudAccountTokens?> RefreshAsync(string refreshToken, CancellationToken cancellationToken);
}

public interface ICliCredentialStore
{
    Task<CloudAccountTokens?> GetAsync(CancellationToken cancellationToken);
    Task SetAsync(CloudAccountTokens tokens, CancellationToken cancellationToken);
    Task ClearAsync(CancellationToken cancellationToken);
}

public interface IDeviceBrowser
{
    Task OpenAsync(string url, CancellationToken cancellationToken);
}

public interface IAsyncDelay
{
    Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken);
}

/// <summary>
/// Keeps the cloud tokens in credentials.json in the CLI's home folder (GARNETO_CLI_HOME, else
/// ~/.garneto), readable by the user only where the platform allows.
/// </summary>
public sealed class CliCredentialStore(string filePath) : ICliCredentialStore
{
    /// <summary>
    /// Web defaults give camelCase property names when writing and case-insensitive matching when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string FilePath { get; } = filePath;

    /// <summary>
    /// With no override, the path is &lt;CliHome&gt;/credentials.json, which is the same folder
    /// that ModelSettingsStore uses for settings.json.
    /// </summary>
    public static CliCredentialStore CreateDefault() => new(Path.Combine(Configuration.ModelSettingsStore.CliHome(), "credentials.json"));

    public async Task<CloudAccountTokens?> GetAsync(CancellationToken cancellationToken)
    {
        // A missing file means no saved sign-in, so null is returned without reading anything.
        if (!File.Exists(FilePath)) return null;
        // A file that is not valid JSON reads as signed out rather than failing, and a literal
        // JSON null deserializes to null as well.
        try { return JsonSerializer.Deserialize<CloudAccountTokens>(await File.ReadAllTextAsync(FilePath, cancellationToken), Json); }
        catch (JsonException) { return null; }
    }

    public async Task SetAsync(CloudAccountTokens tokens, CancellationToken cancellationToken)
    {
        // Creates the folder on first save so the write does not fail for a missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        await File.WriteAllTextAsync(FilePath, JsonSerializer.Serialize(tokens, Json), cancellationToken);
        // On non-Windows systems the file is narrowed to owner read and write (mode 0600) after it
        // is written; on Windows the default permissions stay.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    public Task ClearAsync(CancellationToken cancellationToken)
    {
        // File.Delete does nothing when the file is already gone, so clearing twice is harmless.
        File.Delete(FilePath);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Opens the verification page in the system browser; a machine without one is not an error,
/// because the code has already been printed.
/// </summary>
public sealed class ProcessDeviceBrowser : IDeviceBrowser
{
    public Task OpenAsync(string url, CancellationToken cancellationToken)
    {
        try
        {
            // Windows shell-executes the URL itself; macOS passes it to "open" and other systems
            // to "xdg-open". Redirecting the opener's output keeps its messages off the CLI's
            // terminal.
            var start = OperatingSystem.IsWindows() ? new ProcessStartInfo(url) { UseShellExecute = true }
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", url) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            // Only the process handle is released; the CLI does not wait for the browser.
            Process.Start(start)?.Dispose();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
        }
        return Task.CompletedTask;
    }
}
