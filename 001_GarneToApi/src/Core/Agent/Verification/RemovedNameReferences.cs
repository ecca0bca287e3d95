using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// Names a change's own lines removed from the code, and checks whether the rest of the project still
/// uses them - the deterministic counterpart to <see cref="RemovedJsxBindingOutsideJsx"/>, in every
/// language the graph walker does not track.
///
/// Those renames are what leaves an app that builds clean and dies the moment it runs: a SQL parameter
/// still `:messageType` after the row object was renamed to `:body`, a function still called
/// `onMessageReceived` after its receiver is `onMessage`, a Java method still `sendMessage` after the
/// interface got `send`. Every one of them is a symbol that no longer exists.
///
/// Deliberately accepts a false negative over a false positive. A name is only reported when it is a
/// distinctive identifier, shared by no added line - so the spelling the change introduced is attached
/// to nothing, while a pure move (same line removed here and re-added there) and a helper that still
/// exists under its old name both stop it before it reaches the user.
/// </summary>
public static class RemovedNameReferences
{
    /// <summary>
    /// A change that removed a handful of identifiers is a rename; one that removed hundreds is a
    /// rewrite, and a rewrite's removed names have usually been carried over already. Past the cap this
    /// stays quiet rather than spend a project-wide scan on a change it could not have said something
    /// true about.
    /// </summary>
    private const int MaxNames = 8;

    /// <summary>
    /// Past this many source files the walk stops, so a very large project is only partly searched;
    /// the count in the finding says how many files were actually read.
    /// </summary>
    private const int MaxFiles = 5000;
    /// <summary>
    /// Files over 512 KiB (524,288 bytes) are skipped, since bundled or generated output is rarely
    /// where a missed rename lives.
    /// </summary>
    private const int MaxFileBytes = 512 * 1024;

    /// <summary>
    /// Four characters or more, so short words like `id`, `if` or `for` never become candidates;
    /// `send` and `body` still qualify.
    /// </summary>
    private static readonly Regex Identifier = new(@"\b[A-Za-z_][A-Za-z0-9_]{3,}\b", RegexOptions.CultureInvariant);

    private static readonly HashSet<string> SkippedDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", "bin", "obj", "dist", "build", "out", ".garneto",
        ".venv", "venv", "__pycache__", ".next", "coverage"
    };

    /// <summary>
    /// Where the code GarneTo writes lives. A call or a SQL parameter is always source; a word that
    /// only ever appears in a lockfile, a changelog or a font is not a missed update, it is noise.
    /// </summary>
    private static readonly HashSet<string> SourceExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ts", ".tsx", ".js", ".jsx", ".mjs", ".cjs", ".vue", ".svelte",
        ".cs", ".cshtml", ".razor", ".py", ".java", ".kt", ".go", ".rb", ".php", ".rs", ".swift",
        ".html", ".json", ".sql"
    };

    /// <summary>
    /// Returns at most one line, or an empty list when the root is missing or no removed name is
    /// left once added lines are subtracted.
    /// </summary>
    public static IReadOnlyList<string> Describe(string workspaceRoot, IEnumerable<string> diffs)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
        {
            return Array.Empty<string>();
        }

        var removed = new HashSet<string>(StringComparer.Ordinal);
        var added = new HashSet<string>(StringComparer.Ordinal);

        foreach (var raw in diffs
            .Where(static d => !string.IsNullOrWhiteSpace(d))
            .SelectMany(static d => d.Replace("\r\n", "\n").Split('\n')))
        {
            // Leading whitespace is dropped first, so an indented diff still has its '+' or '-'
            // marker read.
            var line = raw.TrimStart();
            // File header lines would otherwise count as a removal and an addition of the path's
            // own words.
            if (line.StartsWith("---", StringComparison.Ordinal) || line.StartsWith("+++", StringComparison.Ordinal))
            {
                continue;
            }

            // Context lines and hunk headers belong to neither side and are ignored.
            var target = line.StartsWith('-') ? removed : line.StartsWith('+') ? added : null;
            if (target is null)
            {
                continue;
            }

            // The marker character is sliced off so it cannot sit against the first identifier.
            foreach (Match found in Identifier.Matches(line[1..]))
            {
                target.Add(found.Value);
            }
        }

        // One name past the cap is enough to tell a rename from a rewrite, which stays quiet.
        var renamed = removed
            .Where(name => !added.Contains(name))
            .Take(MaxNames + 1)
            .ToArray();
        if (renamed.Length == 0 || renamed.Length > MaxNames)
        {
            return Array.Empty<string>();
        }

        // Materialised once so the same list is scanned for every name and its length can be
        // reported.
        var files = SourceFiles(workspaceRoot).ToArray();
        var mentions = renamed.ToDictionary(name => name, _ => new List<string>(), StringComparer.Ordinal);
        foreach (var path in files)
        {
            string text;
            try
            {
                text = File.ReadAllText(path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A file that vanished or is locked mid-scan is skipped rather than failing the
                // whole check.
                continue;
            }

            // Word boundaries only: looking for `id` must not be satisfied by `userId` or `video_id`,
            // which are different symbols the project still legitimately has.
            foreach (var name in renamed)
            {
                if (Regex.IsMatch(text, @"\b" + Regex.Escape(name) + @"\b", RegexOptions.CultureInvariant))
                {
                    // Paths are reported relative to the root with forward slashes, so the finding
                    // reads the same on every OS.
                    mentions[name].Add(Path.GetRelativePath(workspaceRoot, path).Replace('\\', '/'));
                }
            }
        }

        // At most five paths are listed per name; "no file" means the name is gone from every
        // searched file.
        var findings = renamed.Select(name => mentions[name].Count == 0
            ? $"'{name}' - no file"
            : $"'{name}' - {mentions[name].Count} file(s): {string.Join(", ", mentions[name].Take(5))}{(mentions[name].Count > 5 ? ", ..." : string.Empty)}");

        return
        [
            $"Names the change removed, and where the project's source still mentions them after the change ({files.Length} files searched): {string.Join("; ", findings)}."
        ];
    }

    private static IEnumerable<string> SourceFiles(string root)
    {
        var count = 0;
        var pending = new Stack<string>();
        pending.Push(root);
        // Depth-first with an explicit stack, so deep trees cannot overflow the call stack.
        while (pending.Count > 0 && count < MaxFiles)
        {
            var directory = pending.Pop();
            IEnumerable<string> entries;
            try
            {
                foreach (var child in Directory.EnumerateDirectories(directory))
                {
                    // Build output, dependencies and tool caches are pruned before descending, so
                    // their contents are never counted against the cap.
                    if (!SkippedDirectories.Contains(Path.GetFileName(child)))
                    {
                        pending.Push(child);
                    }
                }

                entries = Directory.EnumerateFiles(directory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var file in entries)
            {
                if (count >= MaxFiles)
                {
                    yield break;
                }

                if (!SourceExtensions.Contains(Path.GetExtension(file)))
                {
                    continue;
                }

                try
                {
                    // Only files that pass the extension and size filters count towards MaxFiles.
                    if (new FileInfo(file).Length > MaxFileBytes)
                    {
                        continue;
                    }
                }
                catch (IOException)
                {
                    continue;
                }

                count++;
                yield return file;
            }
        }
    }
}
