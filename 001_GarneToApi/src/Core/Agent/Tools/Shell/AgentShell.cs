namespace GarneTo.Api.Core.Agent.Tools.Shell;

/// <summary>
/// The shell the agent's commands run in on this machine: PowerShell on Windows, bash (or sh)
/// elsewhere. The model is told its Name so it writes commands for it.
/// </summary>
public sealed record AgentShell(string Name, string FileName, IReadOnlyList<string> LeadingArguments)
{
    public static AgentShell Current { get; } = Detect();

    private static AgentShell Detect()
    {
        if (OperatingSystem.IsWindows())
        {
            var arguments = new[] { "-NoProfile", "-NonInteractive", "-Command" };
            return OnPath("pwsh.exe")
                ? new AgentShell("PowerShell", "pwsh.exe", arguments)
                : new AgentShell("PowerShell", "powershell.exe", arguments);
        }

        return File.Exists("/bin/bash")
            ? new AgentShell("bash", "/bin/bash", new[] { "-c" })
            : new AgentShell("sh", "/bin/sh", new[] { "-c" });
    }

    private static bool OnPath(string fileName)
        => (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(directory => File.Exists(Path.Combine(directory, fileName)));
}
