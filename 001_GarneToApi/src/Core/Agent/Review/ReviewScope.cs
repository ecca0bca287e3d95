using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Review;

/// <summary>
/// <para>
/// Chooses the files a review covers when the user has named part of the project plainly - "the AI
/// code", "every file under src/Cloud". It also deals with the fact that small models review a
/// handful of files well and many files badly.
/// </para>
/// <para>
/// Below <see cref="MaxFiles"/> the review covers every file named. Above it, nothing is chosen.
/// Instead, the folders that make up the named part are offered as choices, along with the most
/// recently changed files.
/// </para>
/// <para>
/// Size is the file count, not the byte count: a large file is reviewed fine and a dozen small ones
/// often are not. Dependencies (<c>node_modules</c>, <c>bin</c>, <c>obj</c>), build output and
/// generated files are never counted. In a git checkout, anything the project ignores is not counted
/// either, because the review was never going to be about those files.
/// </para>
/// </summary>
public static class ReviewScope
{
    /// <summary>What the reviewer can weigh honestly.</summary>
    public const int MaxFiles = 20;

    /// <summary>The longest standards note offered.</summary>
    private const int MaxStandardsCharacters = 6000;

    /// <summary>How many folders are offered as choices when the named part is too large.</summary>
    private const int MaxAreasOffered = 5;

    /// <summary>
    /// <para>
    /// Every text file named or implied in the paths, as paths relative to the workspace, each named
    /// once. A path is resolved within the workspace, and one that leads outside it is ignored.
    /// </para>
    /// <para>
    /// A named file is taken as it is. A named folder gives the text files below it, sorted: with
    /// <paramref name="projectFiles"/>, the project's own files there that still exist on disk, and
    /// otherwise every file found by walking the folder. In both cases dependency folders and
    /// generated files are skipped.
    /// </para>
    /// </summary>
    public static IReadOnlyList<string> PathFiles(
        string workspaceRoot,
        IReadOnlyList<string> paths,
        IReadOnlyCollection<string>? projectFiles = null)
    {
        // The trailing separator makes the containment check below exact: a root of "/w/app/" does
        // not match a sibling such as "/w/app-old/x", which a bare "/w/app" prefix would.
        var root = Path.GetFullPath(workspaceRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        // What a git checkout says about the project: every file it tracks plus the ones not yet
        // committed and not ignored, so a file being written in this thread is reviewable before
        // it is staged. Null means no git, and the folders are walked instead.
        var project = projectFiles is null ? null : new HashSet<string>(projectFiles.Select(Normalize), StringComparer.OrdinalIgnoreCase);
        var files = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in paths)
        {
            string full;
            try
            {
                // Forward slashes are turned into the platform separator first. If the path is
                // absolute, Path.Combine returns it unchanged, and the containment check below
                // then decides whether it is kept.
                full = Path.GetFullPath(Path.Combine(root, raw.Replace('/', Path.DirectorySeparatorChar)));
            }
            catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // A path that cannot be formed at all is dropped, and the other paths are still
                // resolved.
                continue;
            }

            // The workspace itself is inside it; anything that leads out of it is not.
            if (string.Equals(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase))
            {
                // Naming the workspace itself, as "." or an empty path, resolves to the root
                // without its trailing separator. It is mapped to the root here, so the StartsWith
                // check would otherwise reject it.
                full = root;
            }
            else if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A named file is kept even if it is binary or generated. Only files found through a
            // folder pass IsText and are sorted, so folder output comes out in a stable order.
            var found = File.Exists(full) ? new[] { full }.AsEnumerable()
                : Directory.Exists(full) ? (project is null ? SourceFilesUnder(full) : ProjectFilesUnder(root, full, project)).Where(IsText).OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                : Enumerable.Empty<string>();
            foreach (var file in found)
            {
                // Relative paths use forward slashes, in the same form as the project set and the
                // history, so the three can be compared.
                var relative = Normalize(Path.GetRelativePath(root, file));
                // Overlapping paths such as "src" and "src/a.cs" list a file only once, at the
                // place it was first reached.
                if (seen.Add(relative))
                {
                    files.Add(relative);
                }
            }
        }

        return files;
    }

    /// <summary>
    /// Everything the request names. Up to <see cref="MaxFiles"/> files are all chosen; above that,
    /// none are chosen, and the areas to choose between are given along with every file found.
    /// </summary>
    public static ReviewSelection Select(
        string workspaceRoot,
        IReadOnlyList<string> paths,
        IReadOnlyCollection<string>? projectFiles = null)
    {
        var everything = PathFiles(workspaceRoot, paths, projectFiles);
        // Exactly MaxFiles files, 20, are still all chosen. Only 21 or more switch to offering
        // areas.
        return everything.Count > MaxFiles
            ? new ReviewSelection([], everything.Count, AreasOf(everything), everything)
            : new ReviewSelection(everything, everything.Count, [], []);
    }

    /// <summary>
    /// The folders the asker can choose between, largest first, each with the number of files it
    /// holds. The folders are taken just below whatever folders all the files share. The files that
    /// sit directly at that level are offered as one more choice when there are few enough of them.
    /// </summary>
    internal static IReadOnlyList<ReviewArea> AreasOf(IReadOnlyList<string> files)
    {
        // The directories the files share from the top: dropping them is what stops every option being
        // "review eighty files under packages/", which is no choice at all.
        var prefix = string.Empty;
        while (true)
        {
            // This loop lengthens the shared prefix one folder at a time. For "packages/a/x.cs"
            // and "packages/b/y.cs" the first pass gives {"packages"}, so the prefix becomes
            // "packages/". The next pass gives {"a","b"}, and the loop stops.
            var next = files.Select(file => FirstSegmentAfter(file, prefix)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // The loop stops when the files split, or when one file would be the segment itself.
            // This keeps a file name out of the prefix. An empty list gives no segment and stops
            // at once with an empty prefix.
            if (next.Length != 1 || !files.All(file => file.Length > prefix.Length + next[0].Length))
            {
                break;
            }
            prefix += next[0] + "/";
        }

        var areas = new List<ReviewArea>();
        // Only files below a subfolder of the prefix form folder areas. Ties in size are ordered
        // by name, so the choices come out the same each time.
        foreach (var group in files.Where(file => file[prefix.Length..].Contains('/'))
            .GroupBy(file => prefix + FirstSegmentAfter(file, prefix), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
        {
            // A folder area has exactly one path, and that path ends in "/". TooLargeQuestion
            // relies on this shape to tell folder areas from the loose-file area.
            areas.Add(new ReviewArea(group.Key + "/", [group.Key + "/"], group.Count()));
        }

        var loose = files.Where(file => !file[prefix.Length..].Contains('/')).ToArray();
        // When the loose files number more than MaxFiles, they are not offered at all, since
        // picking them would be as large a review as the one being narrowed.
        if (loose.Length is > 0 and <= MaxFiles)
        {
            areas.Add(new ReviewArea(
                prefix.Length == 0 ? "the files at the top of the project" : "the files directly in " + prefix,
                loose,
                loose.Length));
        }

        return areas;
    }

    /// <summary>
    /// What to say, and what to offer under it, when the named part is too large to review honestly:
    /// the largest folders in it, the loose files at its top, and the most recently changed files.
    /// Each choice is a ready request to review a body of code.
    /// </summary>
    public static (string Question, IReadOnlyList<ClarificationOption> Options) TooLargeQuestion(
        ReviewSelection selection,
        string what,
        IReadOnlyList<string> recentlyChanged)
    {
        var question = $"There are {selection.Total} source files in {(what.Length == 0 ? "what you named" : what)} - more than one review covers well ({MaxFiles}). " +
            "Dependencies, build output, generated files and anything the project ignores are already left out. " +
            "Which part should I review? You can also name the files or folders you care about.";

        var options = new List<ClarificationOption>();
        // Folder areas are recognised by their shape: a single path ending in "/". At most
        // MaxAreasOffered of them are shown, five, and they are the largest because AreasOf orders
        // by size.
        foreach (var area in selection.Areas.Where(area => area.Paths.Count == 1 && area.Paths[0].EndsWith('/')).Take(MaxAreasOffered))
        {
            options.Add(new ClarificationOption(
                "Review " + area.Label,
                "Review the code in " + area.Label + " and suggest improvements.",
                area.Files <= MaxFiles ? FileCount(area.Files) : $"{area.Files} files - I'll ask again which part"));
        }

        // AreasOf adds at most one non-folder area, the loose files. A loose area holding a single
        // file also lands here, because its path does not end in "/".
        var loose = selection.Areas.FirstOrDefault(area => area.Paths.Count != 1 || !area.Paths[0].EndsWith('/'));
        if (loose is not null)
        {
            options.Add(new ClarificationOption("Review " + loose.Label, "Review these files and suggest improvements: " + string.Join(", ", loose.Paths), FileCount(loose.Files)));
        }

        if (recentlyChanged.Count > 0)
        {
            // The recent-files option is capped at MaxFiles, so choosing it never triggers this
            // question again.
            var recent = recentlyChanged.Take(MaxFiles).ToArray();
            options.Add(new ClarificationOption($"Review the {recent.Length} most recently changed files", "Review these files and suggest improvements: " + string.Join(", ", recent), null));
        }

        return (question, options);
    }

    /// <summary>
    /// The files the project has been changing, newest first by its history. When the history names
    /// too few of them, the rest of the files follow, ordered by how recently each was written. The
    /// history (from <c>git log</c>) is preferred; the clock covers a folder that is not a
    /// repository.
    /// </summary>
    public static IReadOnlyList<string> RecentlyChanged(string workspaceRoot, IReadOnlyList<string> files, IReadOnlyList<string> historyNewestFirst)
    {
        var set = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
        var byHistory = historyNewestFirst.Select(Normalize).Where(set.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // History is enough once it covers min(20, file count). For 5 files with all 5 in history,
        // the clock is never read. For no files at all, this returns the empty list.
        if (byHistory.Count >= Math.Min(MaxFiles, files.Count))
        {
            return byHistory;
        }

        // Files already placed by history are not repeated. Each remaining file follows in order
        // of write time, newest first.
        var byClock = files.Except(byHistory, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(file =>
            {
                try
                {
                    // The relative path is turned back into platform form before it is joined to
                    // the root.
                    return File.GetLastWriteTimeUtc(Path.Combine(workspaceRoot, file.Replace('/', Path.DirectorySeparatorChar)));
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // A file whose time cannot be read sorts last rather than stopping the
                    // ordering.
                    return DateTime.MinValue;
                }
            });

        // History order always comes first, and the clock order only fills in after it.
        return [.. byHistory, .. byClock];
    }

    /// <summary>
    /// Every file under a folder and its subfolders, skipping dependency folders
    /// (<see cref="SkippedFolders"/>) and generated files. A folder that cannot be read is passed over.
    /// </summary>
    private static IEnumerable<string> SourceFilesUnder(string folder)
    {
        // The walk uses an explicit stack and yields lazily. A deep tree does not recurse, and
        // files stream out while the walk goes on.
        var pending = new Stack<string>();
        pending.Push(folder);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            string[] children;
            string[] files;
            try
            {
                children = Directory.GetDirectories(current);
                files = Directory.GetFiles(current);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A folder that cannot be listed is skipped along with everything below it, and
                // the walk continues with the others.
                continue;
            }

            foreach (var file in files.Where(file => !IsGenerated(file)))
            {
                yield return file;
            }

            // Skipped folders are matched by name at any depth. The starting folder itself is
            // never tested, so naming "bin" directly still walks it.
            foreach (var child in children.Where(child => !SkippedFolders.Contains(Path.GetFileName(child))))
            {
                pending.Push(child);
            }
        }
    }

    /// <summary>
    /// The project's own files under a folder that still exist on disk. The same dependency-folder and
    /// generated-file skips apply as when walking a folder.
    /// </summary>
    private static IEnumerable<string> ProjectFilesUnder(string root, string folder, HashSet<string> projectFiles)
    {
        var relative = Normalize(Path.GetRelativePath(root, folder));
        // When the folder is the workspace root, the relative path is ".". An empty prefix then
        // matches every project file.
        var prefix = relative is "." or "" ? string.Empty : relative.TrimEnd('/') + "/";
        foreach (var file in projectFiles)
        {
            if (!file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || file[prefix.Length..].Split('/').SkipLast(1).Any(SkippedFolders.Contains)
                || IsGenerated(file))
            {
                continue;
            }

            var full = Path.Combine(root, file.Replace('/', Path.DirectorySeparatorChar));
            // The project list can name files deleted since it was taken, and those are left out.
            if (File.Exists(full))
            {
                yield return full;
            }
        }
    }

    /// <summary>Whether something in a project is generated rather than written, so the count matches
    /// the files the review is actually about.</summary>
    private static bool IsGenerated(string file)
    {
        var name = Path.GetFileName(file);
        // Path.GetExtension gives only the last extension, so ".min.js" and ".map" need the
        // separate name checks that follow.
        return NotCode.Contains(Path.GetExtension(name))
            || LockFiles.Contains(name)
            || name.EndsWith(".map", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".min.js", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".min.css", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The first folder below a prefix, or the file itself when it sits directly in it - the
    /// granularity an offered option is named at.</summary>
    private static string FirstSegmentAfter(string file, string prefix)
    {
        var rest = file[prefix.Length..];
        var slash = rest.IndexOf('/');
        return slash < 0 ? rest : rest[..slash];
    }

    private static string FileCount(int files) => $"{files} file{(files == 1 ? string.Empty : "s")}";

    private static string Normalize(string path)
    {
        var normal = path.Replace('\\', '/');
        // A single leading "./", as git tools sometimes write it, is stripped so the same file
        // compares equal in both forms.
        return normal.StartsWith("./", StringComparison.Ordinal) ? normal[2..] : normal;
    }

    /// <summary>Dependencies, build output and tool folders: they are never the code being changed,
    /// and reviewing them is slow, expensive and misleading.</summary>
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "bin", "obj", "dist", "build", "out", ".git", ".garneto", ".venv",
        "venv", "__pycache__", "coverage", ".next", "target", "packages",
    };

    /// <summary>
    /// Lock files that package managers write: generated, not code, and never what a review is
    /// about. Matched on the file's name wherever it sits in the tree.
    /// </summary>
    private static readonly HashSet<string> LockFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "package-lock.json", "yarn.lock", "pnpm-lock.yaml", "packages.lock.json", "Cargo.lock",
        "poetry.lock", "composer.lock", "Gemfile.lock", "go.sum",
    };

    private static readonly HashSet<string> NotCode = new(StringComparer.OrdinalIgnoreCase)
    {
        ".md", ".mdx", ".txt", ".log", ".jsonl", ".csv",
    };

    /// <summary>
    /// What the developer has written down as how their team wants code reviewed, as a standards
    /// note for the review - OWASP Top 10, secure coding, a style guide, their own rules. Files
    /// named for the purpose only, and bounded, because a standards document can run to hundreds
    /// of pages.
    /// </summary>
    public static string? Standards(string workspaceRoot)
    {
        var notes = new StringBuilder();
        foreach (var relative in new[]
        {
            ".garneto/review.md", "REVIEW.md", ".github/REVIEW.md", "CONTRIBUTING.md",
        })
        {
            var full = Path.Combine(workspaceRoot, relative.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                if (File.Exists(full))
                {
                    // Each file's text is placed under a header naming its source, in the fixed
                    // order of the list above.
                    notes.AppendLine($"--- {relative}").AppendLine(File.ReadAllText(full).Trim());
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Absent or unreadable is no standards note at all.
            }
        }

        var text = notes.ToString().Trim();
        if (text.Length == 0)
        {
            return null;
        }

        // A note of exactly 6000 characters is kept whole. A longer one is cut to 6000, with an
        // ellipsis on a new line to show the cut.
        return text.Length <= MaxStandardsCharacters ? text : text[..MaxStandardsCharacters] + "\n…";
    }

    /// <summary>What the reviewed material was, stated for the reviewer and never overstated.</summary>
    public static string Subject(ReviewTarget target, string what) => target.Kind switch
    {
        "paths" => "existing code the user asked to have reviewed (" + what + "), each file shown whole as an added-file block. " +
            "It is not a change: review the code as it stands and do not call it a diff or new code.",
        "pullRequest" => "the changes in " + what + ".",
        "branch" or "commits" => "the committed " + what + ".",
        _ => "the developer's uncommitted changes (new files shown whole as added-file blocks).",
    };

    /// <summary>The base a diff review compares to: the branch or commit named, else what the
    /// repository treats as default, so a review always means something bounded rather than
    /// "all of history".</summary>
    public static string BaseOf(ReviewTarget target, string defaultBranch) =>
        string.IsNullOrWhiteSpace(target.Ref) ? (target.Kind == "commits" ? "HEAD~1" : defaultBranch) : target.Ref.Trim();

    /// <summary>What a reviewed finding becomes as a next step, in the shapes the session already
    /// understands: a change to implement, and new tests - which is what nearly every review says it
    /// found missing. Clarification options, so the UI offers them rather than making the developer
    /// type findings out again.</summary>
    public static IReadOnlyList<ClarificationOption> FollowUps(CodeReviewSummary review, IReadOnlyList<string> reviewedFiles)
    {
        var options = new List<ClarificationOption>();
        // Findings of low severity, or with any other label, are left out of the fix option.
        var findings = review.Findings.Where(finding =>
            finding.Severity is "critical" or "high" or "medium").ToArray();
        if (findings.Length > 0)
        {
            // Each line reads like "- a.cs:12 (high): message". The ":12" is omitted when a
            // finding has no line.
            var list = string.Join("\n", findings.Select(finding => $"- {finding.File}{(finding.Line is { } line ? $":{line}" : string.Empty)} ({finding.Severity}): {finding.Message}"));
            options.Add(new ClarificationOption(
                findings.Length == 1 ? "Fix this finding" : $"Fix these {findings.Length} findings",
                "Fix these code review findings, each with a failing test first:\n" + list,
                "Each is fixed as a bug, proven before it is applied"));
        }

        if (reviewedFiles.Count > 0)
        {
            options.Add(new ClarificationOption(
                "Write tests for this code",
                "Write tests for the code just reviewed - " + string.Join(", ", reviewedFiles.Take(10)) + " - covering the behaviour the review found untested.",
                null));
        }

        return options;
    }

    /// <summary>
    /// Whether the opening bytes say the file is text rather than a binary - a NUL in the first
    /// block is the classic sign. Looking at the rest of a large artefact would cost far more than
    /// the question is worth. An empty or unreadable file is not counted as text.
    /// </summary>
    private static bool IsText(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            // The buffer is at most 4096 bytes. An empty file gets a zero-length buffer, reads 0
            // bytes, and so counts as not text.
            var buffer = new byte[Math.Min(4096, stream.Length)];
            var read = stream.Read(buffer, 0, buffer.Length);
            return read > 0 && Array.IndexOf(buffer, (byte)0, 0, read) < 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

/// <summary>A folder of a project and the files a review of it would cover.</summary>
public sealed record ReviewArea(string Label, IReadOnlyList<string> Paths, int Files);
