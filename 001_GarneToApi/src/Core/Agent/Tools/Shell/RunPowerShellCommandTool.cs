using System.Diagnostics;

namespace GarneTo.Api.Core.Agent.Tools.Shell;

/// <summary>
/// Runs commands through PowerShell (or pwsh). It executes any command the agent
/// names that is not classed as high-risk, under the same Medium risk default as
/// the shell tool.
/// </summary>
public sealed class RunPowerShellCommandTool : CommandToolBase
{
    public override string ToolName => "RunPowerShellCommand";
    protected override string FileName => AgentShell.Current.FileName;

    protected override void AddArguments(ProcessStartInfo startInfo, string command)
    {
        // Leading host switches (e.g. -NoProfile for pwsh.exe), then the command.
        foreach (var argument in AgentShell.Current.LeadingArguments)
        {
            startInfo.ArgumentList.Add(argument);
        }
        startInfo.ArgumentList.Add(command);
    }
}
