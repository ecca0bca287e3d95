/*
 * Defines five tools that run npm or npx commands against the workspace's UI package. Each finds
 * the package through FindUiProject and throws InvalidOperationException when there is none.
 * Otherwise it passes the chosen command line to the shared Npm helper with its command kind and
 * the workspace root. The build, type-check and lint tools use a matching package script when one
 * exists and fall back to a direct command otherwise.
 */
using GarneTo.Api.Core.Agent.Workspace.Dependencies;

namespace GarneTo.Api.Core.Agent.Tools.Build;

public sealed class NpmInstallTool : BuildTestToolBase
{
    public override string ToolName => "NpmInstall";

    protected override BuildCommandSpec ResolveCommand(
        AgentToolRequest request,
        GarneTo.Api.Core.Agent.Workspace.WorkspaceIndex workspaceIndex,
        ProjectGraph projectGraph)
    {
        var target = FindUiProject(workspaceIndex, projectGraph, request)
            ?? throw new InvalidOperationException("No UI package was found for npm install.");
        // The --include=dev flag installs devDependencies even when npm is set to leave them out,
        // for example when NODE_ENV is production.
        return Npm(BuildCommandKind.NpmInstall, "npm install --include=dev", target, workspaceIndex.WorkspaceRoot);
    }
}

public sealed class NpmBuildTool : BuildTestToolBase
{
    public override string ToolName => "NpmBuild";

    protected override BuildCommandSpec ResolveCommand(
        AgentToolRequest request,
        GarneTo.Api.Core.Agent.Workspace.WorkspaceIndex workspaceIndex,
        ProjectGraph projectGraph)
    {
        var target = FindUiProject(workspaceIndex, projectGraph, request)
            ?? throw new InvalidOperationException("No UI package was found for npm build.");
        // A package with a build script gets "npm run build"; a package without one gets "npm
        // build" instead.
        var arguments = target.PackageScripts.ContainsKey("build") ? "npm run build" : "npm build";
        return Npm(BuildCommandKind.NpmBuild, arguments, target, workspaceIndex.WorkspaceRoot);
    }
}

public sealed class NpmTestTool : BuildTestToolBase
{
    public override string ToolName => "NpmTest";

    protected override BuildCommandSpec ResolveCommand(
        AgentToolRequest request,
        GarneTo.Api.Core.Agent.Workspace.WorkspaceIndex workspaceIndex,
        ProjectGraph projectGraph)
    {
        var target = FindUiProject(workspaceIndex, projectGraph, request)
            ?? throw new InvalidOperationException("No UI package was found for npm test.");
        // Always runs "npm test" as is, with no script check and no fallback.
        return Npm(BuildCommandKind.NpmTest, "npm test", target, workspaceIndex.WorkspaceRoot);
    }
}

public sealed class TypeScriptCheckTool : BuildTestToolBase
{
    public override string ToolName => "TypeScriptCheck";

    protected override BuildCommandSpec ResolveCommand(
        AgentToolRequest request,
        GarneTo.Api.Core.Agent.Workspace.WorkspaceIndex workspaceIndex,
        ProjectGraph projectGraph)
    {
        var target = FindUiProject(workspaceIndex, projectGraph, request)
            ?? throw new InvalidOperationException("No UI package was found for TypeScript check.");
        // A compile script wins; without one, "npx tsc --noEmit" type-checks the code without
        // writing any output files.
        var arguments = target.PackageScripts.ContainsKey("compile") ? "npm run compile" : "npx tsc --noEmit";
        return Npm(BuildCommandKind.TypeScriptCheck, arguments, target, workspaceIndex.WorkspaceRoot);
    }
}

public sealed class ESLintTool : BuildTestToolBase
{
    public override string ToolName => "ESLint";

    protected override BuildCommandSpec ResolveCommand(
        AgentToolRequest request,
        GarneTo.Api.Core.Agent.Workspace.WorkspaceIndex workspaceIndex,
        ProjectGraph projectGraph)
    {
        var target = FindUiProject(workspaceIndex, projectGraph, request)
            ?? throw new InvalidOperationException("No UI package was found for ESLint.");
        // A lint script wins; without one, "npx eslint ." lints everything under whatever working
        // directory the Npm helper sets.
        var arguments = target.PackageScripts.ContainsKey("lint") ? "npm run lint" : "npx eslint .";
        return Npm(BuildCommandKind.ESLint, arguments, target, workspaceIndex.WorkspaceRoot);
    }
}
