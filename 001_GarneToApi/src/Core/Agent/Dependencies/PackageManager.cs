/*
 * Package managers known to dependency work; Unknown is the zero default.
 */
namespace GarneTo.Api.Core.Agent.Dependencies;

public enum PackageManager
{
    Unknown,
    Npm,
    Yarn,
    Pnpm,
    Dotnet,
    Pip,
    Poetry,
    Maven,
    Gradle,
    Go,
    Cargo,
    Composer,
    Bundler,
}
