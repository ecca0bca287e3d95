namespace GarneTo.Api.Core.Agent.Tools.Build;

/// <summary>
/// Which build or check command to run; each case maps to one command line.
/// </summary>
public enum BuildCommandKind
{
    /// <summary>dotnet build</summary>
    DotNetBuild,

    /// <summary>dotnet test</summary>
    DotNetTest,

    /// <summary>npm install</summary>
    NpmInstall,

    /// <summary>npm run build</summary>
    NpmBuild,

    /// <summary>npm test</summary>
    NpmTest,

    /// <summary>tsc --noEmit or similar type-check command</summary>
    TypeScriptCheck,

    /// <summary>eslint or similar linter command</summary>
    ESLint
}
