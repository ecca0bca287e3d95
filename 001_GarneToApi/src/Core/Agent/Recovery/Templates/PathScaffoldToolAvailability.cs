/*
 * Answers whether a named tool is installed by looking in each PATH directory for a file of that
 * name. Each answer is cached per trimmed, case-insensitive name for the life of the instance.
 */
using System.Collections.Concurrent;

namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>A tool is available when an executable of that name is on the PATH.</summary>
public sealed class PathScaffoldToolAvailability : IScaffoldToolAvailability
{
    private readonly ConcurrentDictionary<string, bool> _known = new(StringComparer.OrdinalIgnoreCase);

    public bool IsAvailable(string tool) =>
        !string.IsNullOrWhiteSpace(tool) && _known.GetOrAdd(tool.Trim(), Find);

    private static bool Find(string tool)
    {
        // On Windows the bare name is tried first, then each PATHEXT extension, or .EXE, .CMD and
        // .BAT when PATHEXT is unset; elsewhere only the bare name is tried.
        var extensions = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT").Split(';', StringSplitOptions.RemoveEmptyEntries).Prepend(string.Empty)
            : [string.Empty];
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(directory => extensions.Any(extension => File.Exists(Path.Combine(directory, tool + extension))));
    }
}
