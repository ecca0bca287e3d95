/*
 * Finds package.json scripts whose first word names a package already installed under the
 * manifest's node_modules with a declared bin file, without running any package manager. The root
 * manifest is read first, then manifests in immediate subfolders in ordinal name order. Each
 * accepted script becomes an entry holding its folder, name, full command, bin file path and
 * remaining words as arguments. Manifests that are missing, too large, unreadable or not valid
 * JSON are skipped silently, and discovery stops once 24 entries are collected.
 */
namespace GarneTo.Api.Core.Agent.Verification;

public sealed record PackageScriptEntry(
    string WorkingDirectory,
    string Script,
    string Command,
    string EntryFile,
    IReadOnlyList<string> Arguments);

/// <summary>
/// Discovers package manifest scripts whose command resolves to an executable
/// file installed locally relative to its manifest; no package manager or
/// install is run.
/// </summary>
public static class PackageScriptEntries
{
    /// <summary>
    /// Discover returns as soon as the list reaches this count, so the root manifest's scripts fill
    /// it first and later folders are never read.
    /// </summary>
    private const int MaximumEntries = 24;

    public static IReadOnlyList<PackageScriptEntry> Discover(string root)
    {
        var result = new List<PackageScriptEntry>();
        foreach (var relative in ManifestDirectories(root))
        {
            // The "." marker stands for the root itself, and relative is stored unchanged as the
            // entry's WorkingDirectory.
            var folder = relative == "." ? root : Path.Combine(root, relative);
            using var document = Read(Path.Combine(folder, "package.json"));
            if (document is null
                || !document.RootElement.TryGetProperty("scripts", out var scripts)
                || scripts.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                continue;
            }
            foreach (var declared in scripts.EnumerateObject())
            {
                if (declared.Value.ValueKind != System.Text.Json.JsonValueKind.String)
                {
                    continue;
                }
                var command = declared.Value.GetString();
                // Commands containing any of these characters are skipped, so the plain space
                // split below never meets quoting or shell operators; "tsc --noEmit" passes while
                // "tsc && jest" is dropped.
                if (command is null || command.Length == 0 || command.Length > 512
                    || command.IndexOfAny(new[] { '&', '|', ';', '<', '>', '`', '$', '=', '"', '\'' }) >= 0)
                {
                    continue;
                }
                // For example, "eslint src --fix" resolves its bin from "eslint" and keeps ["src",
                // "--fix"] as Arguments.
                var pieces = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A command made only of spaces splits into no pieces.
                if (pieces.Length == 0)
                {
                    continue;
                }
                var entry = BinFile(folder, pieces[0]);
                if (entry is null)
                {
                    continue;
                }
                result.Add(new PackageScriptEntry(
                    relative, declared.Name, command, entry, pieces[1..]));
                if (result.Count == MaximumEntries)
                {
                    return result;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Yields only bare folder names, one level deep, skipping dot folders and node_modules.
    /// </summary>
    private static IEnumerable<string> ManifestDirectories(string root)
    {
        yield return ".";
        foreach (var path in OrderedDirectories(root))
        {
            var name = Path.GetFileName(path);
            if (!name.StartsWith('.') && name != "node_modules"
                && File.Exists(Path.Combine(path, "package.json")))
            {
                yield return name;
            }
        }
    }

    /// <summary>
    /// ToArray runs the enumeration inside the try, so enumeration errors are caught here and an
    /// unreadable root gives no subfolders.
    /// </summary>
    private static IEnumerable<string> OrderedDirectories(string root)
    {
        try
        {
            return Directory.EnumerateDirectories(root)
                .OrderBy(path => path, StringComparer.Ordinal)
                .ToArray();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    private static string? BinFile(string folder, string bin)
    {
        // Rooted names and names containing ".." are turned away before being joined onto folder.
        if (bin.Length > 214 || bin.Contains("..", StringComparison.Ordinal)
            || Path.IsPathRooted(bin))
        {
            return null;
        }
        var dependency = Path.Combine(
            folder, "node_modules", bin.Replace('/', Path.DirectorySeparatorChar));
        using var package = Read(Path.Combine(dependency, "package.json"));
        if (package is null || !package.RootElement.TryGetProperty("bin", out var bins))
        {
            return null;
        }
        string? declared;
        switch (bins.ValueKind)
        {
            // A string bin is the package's single executable, whatever word the command used.
            case System.Text.Json.JsonValueKind.String:
                declared = bins.GetString();
                break;
            case System.Text.Json.JsonValueKind.Object:
                // An object bin is keyed by the last segment of the name, so "@scope/tool" looks
                // up "tool".
                var parts = bin.Split('/');
                declared = bins.TryGetProperty(parts[^1], out var entry)
                    && entry.ValueKind == System.Text.Json.JsonValueKind.String
                        ? entry.GetString()
                        : null;
                break;
            default:
                declared = null;
                break;
        }
        // The declared path has to be accepted by PromotionSnapshot.SafeTarget against the package
        // folder, and the file it yields has to exist.
        if (string.IsNullOrWhiteSpace(declared)
            || !PromotionSnapshot.SafeTarget(dependency, declared, out var file)
            || !File.Exists(file))
        {
            return null;
        }
        // The result is relative to the manifest folder with forward slashes, e.g.
        // "node_modules/eslint/bin/eslint.js".
        return Path.GetRelativePath(folder, file).Replace('\\', '/');
    }

    /// <summary>
    /// Returns null instead of throwing, and never parses files over 1,000,000 bytes; callers
    /// dispose the document.
    /// </summary>
    private static System.Text.Json.JsonDocument? Read(string path)
    {
        try
        {
            return File.Exists(path) && new FileInfo(path).Length <= 1_000_000
                ? System.Text.Json.JsonDocument.Parse(File.ReadAllText(path))
                : null;
        }
        catch (Exception error) when (error is IOException
            or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
