using System.Diagnostics;
using System.Reflection;

namespace PelvoRia.App;

public sealed record CommandResult(int ExitCode, string StandardOutput, string StandardError);

/// <summary>
/// The machine as the CLI sees it, so commands can be tried against a stand-in.
/// </summary>
public interface ICliSystem
{
    string CurrentDirectory { get; }
    string? GetEnvironmentVariable(string name);
    bool DirectoryExists(string path);
    bool FileExists(string path);
    string ReadAllText(string path);
    bool CommandExists(string command);
    Task<CommandResult> RunCommandAsync(string command, IReadOnlyList<string> arguments, CancellationToken cancellationToken);
}

public sealed class CliSystem : ICliSystem
{
    public string CurrentDirectory => Environment.CurrentDirectory;
    public string? GetEnvironmentVariable(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public bool FileExists(string path) => File.Exists(path);
    public string ReadAllText(string path) => File.ReadAllText(path);

    /// <summary>
    /// True when the command is found on PATH, with the platform's executable extensions.
    /// </summary>
    public bool CommandExists(string command)
    {
        var extensions = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT").Split(';', StringSplitOptions.RemoveEmptyEntries)
            : [string.Empty];
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(directory => extensions.Any(extension => File.Exists(Path.Combine(directory, command + extension))));
    }

    /// <summary>
    /// Runs the command to its end and captures its output.
    /// </summary>
    public async Task<CommandResult> RunCommandAsync(string command, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(command) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Could not start " + command + ".");
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        return new CommandResult(process.ExitCode, await output, await error);
    }
}

/// <summary>
/// The provider keys, as environment configuration, that a worker started from this environment
/// reads (DeepSeek, Gemini, the first OpenAI-compatible provider).
/// </summary>
public static class ProviderEnvironment
{
    public static readonly IReadOnlyList<string> KeyNames = ["DeepSeek__ApiKey", "Gemini__ApiKey", "OpenAiCompatible__Providers__0__ApiKey"];

    public static bool HasAnyKey(ICliSystem system)
        => KeyNames.Any(name => !string.IsNullOrWhiteSpace(system.GetEnvironmentVariable(name)));
}

public static class CliProductVersion
{
    /// <summary>
    /// The informational version without its source-revision suffix ("1.2.0+abc" gives "1.2.0").
    /// </summary>
    public static string Current(Assembly assembly)
    {
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "0.0.0";
        var plus = version.IndexOf('+');
        return plus >= 0 ? version[..plus] : version;
    }
}
