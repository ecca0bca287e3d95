namespace GarneTo.Api.Core.Agent.Dependencies;

/// <summary>
/// Names the package manager a folder uses from the files in it: a lockfile decides among the
/// JavaScript managers (pnpm, then yarn, then npm), a manifest decides for the others.
/// </summary>
public static class PackageManagerDetector
{
    public static PackageManager Detect(string directory)
    {
        try
        {
            return Detect(Directory.EnumerateFiles(directory).Select(Path.GetFileName).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return PackageManager.Unknown;
        }
    }

    /// <summary><paramref name="fileNames"/> are the bare names of the folder's files.</summary>
    public static PackageManager Detect(IReadOnlySet<string> fileNames)
    {
        bool Has(string name) => fileNames.Contains(name);

        if (Has("pnpm-lock.yaml")) return PackageManager.Pnpm;
        if (Has("yarn.lock")) return PackageManager.Yarn;
        if (Has("package.json")) return PackageManager.Npm;
        if (fileNames.Any(name => name.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".sln", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase)))
            return PackageManager.Dotnet;
        if (Has("poetry.lock")) return PackageManager.Poetry;
        if (Has("requirements.txt") || Has("pyproject.toml")) return PackageManager.Pip;
        if (Has("pom.xml")) return PackageManager.Maven;
        if (Has("build.gradle") || Has("build.gradle.kts")) return PackageManager.Gradle;
        if (Has("go.mod")) return PackageManager.Go;
        if (Has("Cargo.toml")) return PackageManager.Cargo;
        if (Has("composer.json")) return PackageManager.Composer;
        if (Has("Gemfile")) return PackageManager.Bundler;
        return PackageManager.Unknown;
    }
}
