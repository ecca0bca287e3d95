using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelvoRia.Rendering;

/// Windows Terminal profile + colour scheme installed as a JSON fragment so it
/// appears automatically after Windows Terminal restarts, without hand-editing
/// the user's settings.json.
public static class TerminalProfile
{
    public const string ProfileName = "GarneTo";

    /// <summary>
    /// Fixed so reinstalling replaces the same Windows Terminal profile instead of adding a second
    /// one.
    /// </summary>
    public const string ProfileGuid = "{5f1c7a2e-8d3b-4e6a-9c1f-2b7d4a6e8c30}";

    public const string DefaultFont = "Cascadia Code";

    // A font name is written into terminal settings, so it must be a plain
    // name - no quotes or control characters.
    private static readonly Regex PlainFontName = new(@"^[A-Za-z0-9 ._-]{1,64}$", RegexOptions.CultureInvariant);

    public static string FragmentPath(string localAppData)
        => Path.Combine(localAppData, "Microsoft", "Windows Terminal", "Fragments", ProfileName, "garneto.json");

    public static string Install(string localAppData, string fontFace, string? cliExecutable = null)
    {
        // A null, empty or whitespace executable path leaves the profile relying on whatever
        // "garneto" PATH already resolves.
        var cliDirectory = string.IsNullOrWhiteSpace(cliExecutable) ? null : Path.GetDirectoryName(cliExecutable);
        // The directory goes inside a single-quoted PowerShell string, where a quote is escaped by
        // doubling it: C:\Bob's becomes 'C:\Bob''s'. It is prepended so this copy wins over any
        // other on PATH.
        var commandLine = cliDirectory is null
            ? "garneto banner"
            : "$env:PATH = '" + cliDirectory.Replace("'", "''") + ";' + $env:PATH; garneto banner";

        return InstallCore(localAppData, fontFace, $"powershell.exe -NoLogo -NoExit -Command \"{commandLine}\"");
    }

    /// The font currently installed in the fragment, or null when the fragment
    /// is missing or malformed.
    public static string? InstalledFont(string localAppData)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(FragmentPath(localAppData)));
            // Only the first profile is read; InstallCore always writes exactly one.
            var font = doc.RootElement.GetProperty("profiles")[0].GetProperty("font").GetProperty("face").GetString();
            // A face that was edited into something other than a plain name is reported as null,
            // the same as a missing fragment.
            return font is not null && PlainFontName.IsMatch(font) ? font : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    private static string InstallCore(string localAppData, string fontFace, string commandline)
    {
        // Null is matched as an empty string, which the pattern rejects because it needs at least
        // one character, so null and "" both throw instead of being written.
        if (!PlainFontName.IsMatch(fontFace ?? string.Empty))
            throw new ArgumentException($"\"{fontFace}\" is not a font name.", nameof(fontFace));

        var fragmentPath = FragmentPath(localAppData);
        // The per-profile folder is created first because WriteAllText does not create
        // directories.
        Directory.CreateDirectory(Path.GetDirectoryName(fragmentPath)!);

        var scheme = new
        {
            name = ProfileName,
            background = "#11161D", foreground = "#D1D7E0",
            cursorColor = "#4C8DFF", selectionBackground = "#233A5A",
            black = "#232B35", red = "#E56F72", green = "#62C99A", yellow = "#DDB35F",
            blue = "#4C8DFF", purple = "#8378D8", cyan = "#72C3D4", white = "#D1D7E0",
            brightBlack = "#66717F", brightRed = "#DF7A7A", brightGreen = "#70C695",
            brightYellow = "#E2B85F", brightBlue = "#6FA8FF", brightPurple = "#A79FE6",
            brightCyan = "#75B9E8", brightWhite = "#E8ECF2"
        };

        var profile = new
        {
            guid = ProfileGuid,
            name = ProfileName,
            commandline,
            tabTitle = ProfileName,
            suppressApplicationTitle = true,
            colorScheme = ProfileName,
            font = new { face = fontFace, size = 10.5 },
            cursorShape = "bar",
            padding = "10"
        };

        var fragment = new
        {
            profiles = new[] { profile },
            schemes = new[] { scheme }
        };

        var options = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(fragmentPath, JsonSerializer.Serialize(fragment, options));
        return fragmentPath;
    }

    /// Removes the fragment directory. Returns false when nothing was installed.
    public static bool Remove(string localAppData)
    {
        var directory = Path.GetDirectoryName(FragmentPath(localAppData))!;
        if (!Directory.Exists(directory))
            return false;

        // Deletes the whole ProfileName folder, including any other files placed in it.
        Directory.Delete(directory, recursive: true);
        return true;
    }
}
