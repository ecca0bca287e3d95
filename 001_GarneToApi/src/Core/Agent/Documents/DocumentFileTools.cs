using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Documents;

/// <summary>
/// The documentation-authoring tools: write, append to and edit documentation files.
///
/// Writing a document works like editing code: short tool calls, one exact <c>old_text</c> → <c>new_text</c>
/// replacement per <c>edit_file</c>, and the line endings of the file left as they are.
///
/// <para>
/// A document file must have a documentation extension. Code changes go through the change pipeline
/// instead, where they are built and tested.
/// </para>
/// </summary>
public static class DocumentFileTools
{
    /// <summary>The extensions a document is written as.</summary>
    private static readonly HashSet<string> DocumentationExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".md", ".mdx", ".markdown", ".txt", ".rst", ".adoc"
    };

    /// <summary>
    /// Case is ignored, so "README.MD" counts, and a path with no extension never does.
    /// </summary>
    public static bool IsDocumentation(string path) =>
        !string.IsNullOrWhiteSpace(path) && DocumentationExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Returns null for null, blank or a path that is only "./" prefixes, so callers can treat
    /// "nothing named" as one case. Example: " .\docs\a.md " becomes "docs/a.md".
    /// </summary>
    public static string? Normalize(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return null;
        var cleaned = relativePath.Trim().Replace('\\', '/');
        while (cleaned.StartsWith("./", StringComparison.Ordinal)) cleaned = cleaned[2..];
        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>A new documentation file. Refused for an existing one: rewriting it is how a document
    /// loses the parts this pass did not remember - say what changes with <c>edit_file</c>.</summary>
    public static DocumentWriteResult Write(string workspaceRoot, string relativePath, string content)
    {
        // Resolve runs before any file check, so a path outside the workspace or with a code
        // extension is refused without touching the disk.
        var target = Resolve(workspaceRoot, relativePath, isEdit: false);
        if (target is null) return Refused(relativePath, isEdit: false);

        // A file already at the path is never overwritten here; the only way to change it is Edit
        // or Append.
        if (File.Exists(target.Full))
        {
            return new DocumentWriteResult(false,
                $"{target.Relative} already exists. Change it with edit_file (exact old_text to new_text), not by writing it again.",
                target.Relative, IsEdit: false, LinesAdded: 0, LinesRemoved: 0, Diff: null, FileLineCount: 0);
        }

        // LinesAdded doubles as the file's line count because the diff is taken against an empty
        // previous content.
        WriteAtomically(target.Full, content);
        var change = ScaffoldLineDiff.Build(target.Relative, before: string.Empty, content);
        return new DocumentWriteResult(true, $"Created {target.Relative}.", target.Relative, IsEdit: false,
            change.LinesAdded, LinesRemoved: 0, Diff: null, change.LinesAdded);
    }

    /// <summary>
    /// More markdown goes on the end of a document that already exists. The reply carries the line
    /// count of the WHOLE file after the append, so the model sees the document growing instead of
    /// each chunk in isolation.
    /// </summary>
    public static DocumentWriteResult Append(string workspaceRoot, string relativePath, string content)
    {
        // Appending needs the same workspace and extension checks as an edit, hence isEdit: true.
        var target = Resolve(workspaceRoot, relativePath, isEdit: true);
        if (target is null) return Refused(relativePath, isEdit: true);
        if (!File.Exists(target.Full))
        {
            return new DocumentWriteResult(false,
                $"{target.Relative} does not exist. Create it with write_file first.",
                target.Relative, IsEdit: true, LinesAdded: 0, LinesRemoved: 0, Diff: null, FileLineCount: 0);
        }
        // Whitespace-only content is refused, since it would only add the blank separator line.
        if (string.IsNullOrWhiteSpace(content))
        {
            return new DocumentWriteResult(false, "content is empty. Give the next part of the document.",
                target.Relative, IsEdit: true, LinesAdded: 0, LinesRemoved: 0, Diff: null, FileLineCount: 0);
        }

        var existing = File.ReadAllText(target.Full);
        // Any single CRLF makes the whole file count as CRLF: it is joined on LF and every LF is
        // turned back into CRLF on write.
        var hadCrLf = existing.Contains("\r\n", StringComparison.Ordinal);
        var current = hadCrLf ? existing.Replace("\r\n", "\n", StringComparison.Ordinal) : existing;
        var incoming = content.Replace("\r\n", "\n", StringComparison.Ordinal);

        // One blank line between the end of what is there and what is added, and none when the file
        // is empty or already ends with one.
        var separator = current.Length == 0 || current.EndsWith("\n\n", StringComparison.Ordinal)
            ? string.Empty
            : current.EndsWith('\n') ? "\n" : "\n\n";

        // Example: "a\n" + "b" gives "a\n\nb", "a" + "b" gives "a\n\nb", and "a\n\n" + "b" gives
        // "a\n\nb".
        var combined = current + separator + incoming;
        WriteAtomically(target.Full, hadCrLf ? combined.Replace("\n", "\r\n", StringComparison.Ordinal) : combined);

        // Counts only the incoming block, so the reply's LinesAdded is the size of this chunk, not
        // of the file.
        var change = ScaffoldLineDiff.Build(target.Relative, before: string.Empty, incoming);
        // The whole file's line count, not the appended block's.
        var wholeFileLines = ScaffoldLineDiff.Build(target.Relative, string.Empty, combined).LinesAdded;
        return new DocumentWriteResult(true,
            $"Added {change.LinesAdded} lines to {target.Relative}.",
            target.Relative, IsEdit: true, change.LinesAdded, LinesRemoved: 0, Diff: null, wholeFileLines);
    }

    /// <summary>
    /// Replace <paramref name="oldText"/> with <paramref name="newText"/> - the same exact-match-once
    /// discipline as code editing.
    /// </summary>
    public static DocumentWriteResult Edit(string workspaceRoot, string relativePath, string oldText, string newText)
    {
        var target = Resolve(workspaceRoot, relativePath, isEdit: true);
        if (target is null) return Refused(relativePath, isEdit: true);
        if (!File.Exists(target.Full))
        {
            return new DocumentWriteResult(false,
                $"{target.Relative} does not exist. Create it with write_file.",
                target.Relative, IsEdit: true, LinesAdded: 0, LinesRemoved: 0, Diff: null, FileLineCount: 0);
        }
        // An empty old_text would match everywhere; it is refused before the file is read.
        if (string.IsNullOrEmpty(oldText))
        {
            return new DocumentWriteResult(false, "old_text is empty. Give the exact text to replace.",
                target.Relative, IsEdit: true, LinesAdded: 0, LinesRemoved: 0, Diff: null, FileLineCount: 0);
        }

        var existing = File.ReadAllText(target.Full);
        // Match and replace on LF so a file saved with CRLF is edited exactly as it reads to the model,
        // then put its endings back.
        var hadCrLf = existing.Contains("\r\n", StringComparison.Ordinal);
        var current = hadCrLf ? existing.Replace("\r\n", "\n", StringComparison.Ordinal) : existing;
        var needle = oldText.Replace("\r\n", "\n", StringComparison.Ordinal);
        var replacement = newText.Replace("\r\n", "\n", StringComparison.Ordinal);

        // Counting on the LF-normalised text keeps the count the same as the model sees the file,
        // whatever the saved endings.
        var occurrences = Occurrences(current, needle);
        if (occurrences != 1)
        {
            return new DocumentWriteResult(false,
                occurrences == 0
                    ? $"old_text was not found in {target.Relative}. Read the file again and copy the text exactly."
                    : $"old_text occurs in {occurrences} places in {target.Relative}. Include more of the surrounding text so it matches once.",
                target.Relative, IsEdit: true, LinesAdded: 0, LinesRemoved: 0, Diff: null, FileLineCount: 0);
        }

        // Replace swaps every match, but the check above has proven there is exactly one.
        var updated = current.Replace(needle, replacement, StringComparison.Ordinal);
        var final = hadCrLf ? updated.Replace("\n", "\r\n", StringComparison.Ordinal) : updated;
        WriteAtomically(target.Full, final);

        // The diff is taken on LF text, so a CRLF file does not show every line as changed.
        var change = ScaffoldLineDiff.Build(target.Relative, current, updated);
        return new DocumentWriteResult(true, $"Edited {target.Relative}.",
            target.Relative, IsEdit: true, change.LinesAdded, change.LinesRemoved, change.Diff, FileLineCount: 0);
    }

    /// <summary>A full path inside the workspace naming a documentation file, or null.</summary>
    private static Target? Resolve(string workspaceRoot, string relativePath, bool isEdit)
    {
        // A rooted path would make Path.Combine discard the workspace root, so it is refused
        // before combining.
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !IsDocumentation(relativePath) || Path.IsPathRooted(relativePath))
            return null;

        var full = Path.GetFullPath(Path.Combine(workspaceRoot, relativePath));
        var root = Path.GetFullPath(workspaceRoot);
        // The trailing separator stops a sibling such as "/ws-other" from passing as inside "/ws".
        // It also means the root folder itself never matches.
        var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        // GetFullPath has already collapsed "..", so this prefix test catches a path that climbs
        // out of the workspace.
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!full.StartsWith(rootWithSeparator, comparison)) return null;

        var relative = Path.GetRelativePath(root, full).Replace('\\', '/');
        return new Target(Full: full, Relative: relative);
    }

    /// <summary>
    /// The path is echoed as given, not normalised, because resolving it failed.
    /// </summary>
    private static DocumentWriteResult Refused(string path, bool isEdit) =>
        new(false,
            $"{path} is not a documentation file inside the workspace (.md, .mdx, .markdown, .txt, .rst, .adoc). Code changes go through the change pipeline.",
            path, isEdit, LinesAdded: 0, LinesRemoved: 0, Diff: null, FileLineCount: 0);

    /// <summary>
    /// Matches do not overlap: the search resumes after each one. Example: "aa" in "aaaa" gives 2.
    /// An empty find would loop forever, and Edit rules that out first.
    /// </summary>
    private static int Occurrences(string text, string find)
    {
        var count = 0;
        var index = text.IndexOf(find, StringComparison.Ordinal);
        while (index >= 0) { count++; index = text.IndexOf(find, index + find.Length, StringComparison.Ordinal); }
        return count;
    }

    /// <summary>
    /// Writes to a temporary sibling and then moves it over the target, so a failed write never
    /// leaves a half-written document. The finally removes the temporary file when the move did not
    /// happen.
    /// </summary>
    private static void WriteAtomically(string full, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temp = full + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temp, content);
            File.Move(temp, full, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private sealed record Target(string Full, string Relative);
}
