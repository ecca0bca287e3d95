/*
 * Declares the resolved command shape for build and test tools, plus the dotnet build and dotnet
 * test tools. Each tool picks a target project from the project graph. If none is found it throws
 * InvalidOperationException. Otherwise it passes the target to the shared DotNet helper with the
 * workspace root, its command kind and the dotnet verb.
 */
using GarneTo.Api.Core.Agent.Workspace;
using GarneTo.Api.Core.Agent.Workspace.Dependencies;

namespace GarneTo.Api.Core.Agent.Tools.Build;

/// <summary>
/// Holds everything needed to start one process: command kind, program name, argument string,
/// working directory and target path.
/// </summary>
public sealed record BuildCommandSpec(
    BuildCommandKind Kind,
    string FileName,
    string Arguments,
    string WorkingDirectory,
    string TargetPath);

public sealed class DotNetBuildTool : BuildTestToolBase
{
    public override string ToolName => "DotNetBuild";

    protected override BuildCommandSpec ResolveCommand(
        AgentToolRequest request,
        WorkspaceIndex workspaceIndex,
        ProjectGraph projectGraph)
    {
        var target = FindBackendProject(projectGraph, request)
            ?? throw new InvalidOperationException("No backend project was found for dotnet build.");
        return DotNet(BuildCommandKind.DotNetBuild, "build", target, workspaceIndex.WorkspaceRoot);
    }
}

public sealed class DotNetTestTool : BuildTestToolBase
{
    public override string ToolName => "DotNetTest";

    protected override BuildCommandSpec ResolveCommand(
        AgentToolRequest request,
        WorkspaceIndex workspaceIndex,
        ProjectGraph projectGraph)
    {
        var target = FindTestProject(projectGraph, request)
            ?? throw new InvalidOperationException("No test project was found for dotnet test.");
        return DotNet(BuildCommandKind.DotNetTest, "test", target, workspaceIndex.WorkspaceRoot);
    }
}
