/*
 * Turns a parsed dependency operation and a detected package manager into one executable name plus
 * an argument string, or null when that manager has no command for the operation or a needed
 * package name is absent. Plan normalizes the package name once and dispatches to a per-manager
 * builder, which picks the arguments and the RequiresNetwork and MutatesProject flags. Plan then
 * copies the result with the manager-level SupportsIsolatedRehearsal flag and manifest name. The
 * builders share only the Cmd helper, so each can be changed on its own.
 */
namespace GarneTo.Api.Core.Agent.Dependencies;

/// <summary>
/// Pure command planner (no IO, no process). Maps an intent (manager + operation) to a safe,
/// argument-list command. Package/version tokens are validated by the caller (single-token
/// identifiers only, filtered earlier) so no shell injection is possible.
/// </summary>
public static class DependencyCommandPlanner
{
    public static DependencyCommand? Plan(PackageManager manager, DependencyOperation operation)
    {
        // A null or whitespace-only package becomes null, which is what every builder's "when pkg
        // is not null" guard tests; " lodash " becomes "lodash". The version is passed on
        // untrimmed.
        var pkg = string.IsNullOrWhiteSpace(operation.Package) ? null : operation.Package!.Trim();
        var versioned = pkg is null ? null : (string.IsNullOrEmpty(operation.Version) ? pkg : $"{pkg}@{operation.Version}");
        // A manager with no case here yields null, and the with-copy below is skipped.
        var command = manager switch
        {
            PackageManager.Npm => Npm(operation, pkg, operation.Version),
            PackageManager.Yarn => Yarn(operation, pkg, versioned),
            PackageManager.Pnpm => Pnpm(operation, pkg, versioned),
            PackageManager.Dotnet => Dotnet(operation, pkg, operation.Version),
            PackageManager.Pip => Pip(operation, pkg, operation.Version),
            PackageManager.Poetry => Poetry(operation, pkg),
            PackageManager.Go => Go(operation, pkg),
            PackageManager.Cargo => Cargo(operation, pkg),
            PackageManager.Composer => Composer(operation, pkg),
            PackageManager.Bundler => Bundler(operation, pkg),
            PackageManager.Maven => Maven(operation),
            PackageManager.Gradle => Gradle(operation),
            _ => null
        };
        // Rehearsal support and manifest depend only on the manager, not the operation, so they
        // are applied once here instead of in each builder; Dotnet lands on the empty-string arm.
        return command is null ? null : command with
        {
            SupportsIsolatedRehearsal = manager is PackageManager.Npm or PackageManager.Yarn or PackageManager.Pnpm or PackageManager.Pip,
            Manifest = manager switch
            {
                PackageManager.Npm or PackageManager.Yarn or PackageManager.Pnpm => "package.json",
                PackageManager.Pip => "requirements.txt",
                PackageManager.Poetry => "pyproject.toml",
                PackageManager.Go => "go.mod",
                PackageManager.Cargo => "Cargo.toml",
                PackageManager.Composer => "composer.json",
                PackageManager.Bundler => "Gemfile",
                PackageManager.Maven => "pom.xml",
                PackageManager.Gradle => "build.gradle",
                _ => string.Empty
            }
        };
    }

    /// <summary>
    /// Trimming keeps an empty argument string from leaving a trailing space: Cmd("pip-audit", "",
    /// ...) gets the Display "pip-audit".
    /// </summary>
    private static DependencyCommand Cmd(string file, string args, bool network, bool mutates) =>
        new(file, args, $"{file} {args}".Trim(), network, mutates);

    private static DependencyCommand? Npm(DependencyOperation op, string? pkg, string? version) => op.Kind switch
    {
        DependencyOperationKind.Add when pkg is not null => Cmd("npm", $"install {(string.IsNullOrEmpty(version) ? pkg : $"{pkg}@{version}")}", true, true),
        DependencyOperationKind.Upgrade when pkg is not null => Cmd("npm", $"install {pkg}@{(string.IsNullOrEmpty(version) ? "latest" : version)}", true, true),
        DependencyOperationKind.Remove when pkg is not null => Cmd("npm", $"uninstall {pkg}", false, true),
        DependencyOperationKind.UpdateAll => Cmd("npm", "update", true, true),
        DependencyOperationKind.Audit => Cmd("npm", "audit", true, false),
        _ => null
    };

    private static DependencyCommand? Yarn(DependencyOperation op, string? pkg, string? versioned) => op.Kind switch
    {
        DependencyOperationKind.Add when pkg is not null => Cmd("yarn", $"add {versioned}", true, true),
        DependencyOperationKind.Upgrade when pkg is not null => Cmd("yarn", $"upgrade {versioned}", true, true),
        DependencyOperationKind.Remove when pkg is not null => Cmd("yarn", $"remove {pkg}", false, true),
        DependencyOperationKind.UpdateAll => Cmd("yarn", "upgrade", true, true),
        DependencyOperationKind.Audit => Cmd("yarn", "audit", true, false),
        _ => null
    };

    private static DependencyCommand? Pnpm(DependencyOperation op, string? pkg, string? versioned) => op.Kind switch
    {
        DependencyOperationKind.Add when pkg is not null => Cmd("pnpm", $"add {versioned}", true, true),
        DependencyOperationKind.Upgrade when pkg is not null => Cmd("pnpm", $"update {(string.IsNullOrEmpty(op.Version) ? pkg + "@latest" : versioned)}", true, true),
        DependencyOperationKind.Remove when pkg is not null => Cmd("pnpm", $"remove {pkg}", false, true),
        DependencyOperationKind.UpdateAll => Cmd("pnpm", "update", true, true),
        DependencyOperationKind.Audit => Cmd("pnpm", "audit", true, false),
        _ => null
    };

    /// <summary>
    /// Add and Upgrade build the same command; package "Newtonsoft.Json" with version "13.0.3"
    /// gives "add package Newtonsoft.Json --version 13.0.3". UpdateAll returns null, the same as an
    /// unknown kind.
    /// </summary>
    private static DependencyCommand? Dotnet(DependencyOperation op, string? pkg, string? version) => op.Kind switch
    {
        DependencyOperationKind.Add when pkg is not null => Cmd("dotnet", $"add package {pkg}{(string.IsNullOrEmpty(version) ? string.Empty : $" --version {version}")}", true, true),
        DependencyOperationKind.Upgrade when pkg is not null => Cmd("dotnet", $"add package {pkg}{(string.IsNullOrEmpty(version) ? string.Empty : $" --version {version}")}", true, true),
        DependencyOperationKind.Remove when pkg is not null => Cmd("dotnet", $"remove package {pkg}", false, true),
        DependencyOperationKind.Audit => Cmd("dotnet", "list package --vulnerable --include-transitive", true, false),
        DependencyOperationKind.UpdateAll => null, // .NET has no workspace-wide bulk upgrade
        _ => null
    };

    /// <summary>
    /// Every pip command has MutatesProject false, installs included. Add pins with "==" (e.g.
    /// "install requests==2.31.0"), while Upgrade ignores any requested version. UpdateAll only
    /// lists outdated packages, and Audit runs a separate pip-audit executable with no arguments.
    /// </summary>
    private static DependencyCommand? Pip(DependencyOperation op, string? pkg, string? version) => op.Kind switch
    {
        DependencyOperationKind.Add when pkg is not null => Cmd("pip", $"install {(string.IsNullOrEmpty(version) ? pkg : $"{pkg}=={version}")}", true, false),
        DependencyOperationKind.Upgrade when pkg is not null => Cmd("pip", $"install --upgrade {pkg}", true, false),
        DependencyOperationKind.Remove when pkg is not null => Cmd("pip", $"uninstall -y {pkg}", false, false),
        DependencyOperationKind.Audit => Cmd("pip-audit", string.Empty, true, false),
        DependencyOperationKind.UpdateAll => Cmd("pip", "list --outdated", true, false),
        _ => null
    };

    /// <summary>
    /// Poetry, Go, Cargo, Composer and Bundler ignore the version. Here Audit reports outdated
    /// packages instead of scanning for vulnerabilities.
    /// </summary>
    private static DependencyCommand? Poetry(DependencyOperation op, string? pkg) => op.Kind switch
    {
        DependencyOperationKind.Add when pkg is not null => Cmd("poetry", $"add {pkg}", true, true),
        DependencyOperationKind.Upgrade when pkg is not null => Cmd("poetry", $"update {pkg}", true, true),
        DependencyOperationKind.Remove when pkg is not null => Cmd("poetry", $"remove {pkg}", false, true),
        DependencyOperationKind.UpdateAll => Cmd("poetry", "update", true, true),
        DependencyOperationKind.Audit => Cmd("poetry", "show --outdated", true, false),
        _ => null
    };

    /// <summary>
    /// Remove has no package guard and never names the package: any Remove, even one with a null
    /// package, becomes "mod tidy", and unlike the other builders' Remove it is marked as needing
    /// network.
    /// </summary>
    private static DependencyCommand? Go(DependencyOperation op, string? pkg) => op.Kind switch
    {
        DependencyOperationKind.Add when pkg is not null => Cmd("go", $"get {pkg}", true, true),
        DependencyOperationKind.Upgrade when pkg is not null => Cmd("go", $"get -u {pkg}", true, true),
        DependencyOperationKind.Remove => Cmd("go", "mod tidy", true, true),
        DependencyOperationKind.UpdateAll => Cmd("go", "get -u ./...", true, true),
        DependencyOperationKind.Audit => Cmd("govulncheck", "./...", true, false),
        _ => null
    };

    /// <summary>
    /// A single-crate Upgrade targets the package with "update -p", e.g. "update -p serde".
    /// </summary>
    private static DependencyCommand? Cargo(DependencyOperation op, string? pkg) => op.Kind switch
    {
        DependencyOperationKind.Add when pkg is not null => Cmd("cargo", $"add {pkg}", true, true),
        DependencyOperationKind.Upgrade when pkg is not null => Cmd("cargo", $"update -p {pkg}", true, true),
        DependencyOperationKind.Remove when pkg is not null => Cmd("cargo", $"remove {pkg}", false, true),
        DependencyOperationKind.UpdateAll => Cmd("cargo", "update", true, true),
        DependencyOperationKind.Audit => Cmd("cargo", "audit", true, false),
        _ => null
    };

    private static DependencyCommand? Composer(DependencyOperation op, string? pkg) => op.Kind switch
    {
        DependencyOperationKind.Add when pkg is not null => Cmd("composer", $"require {pkg}", true, true),
        DependencyOperationKind.Upgrade when pkg is not null => Cmd("composer", $"update {pkg}", true, true),
        DependencyOperationKind.Remove when pkg is not null => Cmd("composer", $"remove {pkg}", false, true),
        DependencyOperationKind.UpdateAll => Cmd("composer", "update", true, true),
        DependencyOperationKind.Audit => Cmd("composer", "audit", true, false),
        _ => null
    };

    /// <summary>
    /// The arms are in a different order from the other builders, but that has no effect because
    /// each arm matches a different Kind.
    /// </summary>
    private static DependencyCommand? Bundler(DependencyOperation op, string? pkg) => op.Kind switch
    {
        DependencyOperationKind.Add when pkg is not null => Cmd("bundle", $"add {pkg}", true, true),
        DependencyOperationKind.Remove when pkg is not null => Cmd("bundle", $"remove {pkg}", false, true),
        DependencyOperationKind.UpdateAll => Cmd("bundle", "update", true, true),
        DependencyOperationKind.Upgrade when pkg is not null => Cmd("bundle", $"update {pkg}", true, true),
        DependencyOperationKind.Audit => Cmd("bundle", "audit", true, false),
        _ => null
    };

    /// <summary>
    /// Only UpdateAll and Audit are supported, and both map to the same read-only update report;
    /// Add, Remove and Upgrade give null, so Plan returns null.
    /// </summary>
    private static DependencyCommand? Maven(DependencyOperation op) => op.Kind switch
    {
        DependencyOperationKind.UpdateAll or DependencyOperationKind.Audit => Cmd("mvn", "versions:display-dependency-updates", true, false),
        _ => null
    };

    /// <summary>
    /// Same mapping as Maven, using the "dependencyUpdates" argument.
    /// </summary>
    private static DependencyCommand? Gradle(DependencyOperation op) => op.Kind switch
    {
        DependencyOperationKind.UpdateAll or DependencyOperationKind.Audit => Cmd("gradle", "dependencyUpdates", true, false),
        _ => null
    };
}
