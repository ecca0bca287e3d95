using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent;

/// <summary>Tells a file name from other dotted text such as a version ("v1.2").</summary>
internal static class FilePathTokens
{
    private static readonly Regex Extension = new(@"^[^.].*\.[A-Za-z][A-Za-z0-9]{0,9}$", RegexOptions.CultureInvariant);

    /// <summary>True when the last path segment has a name and an extension that starts with a letter.</summary>
    public static bool HasFileExtension(string? path)
        => Extension.IsMatch(Path.GetFileName((path ?? string.Empty).Replace('\\', '/').TrimEnd('/')));
}
