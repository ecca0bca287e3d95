/*
 * Turns a unified diff attached to an approval into per-file patches that carry the full proposed
 * file text, so each change can later be checked by hash and written as a whole.
 * ParseUnifiedDiffFileBlocks splits the diff into file blocks. ResolveSafeWorkspacePath places
 * each block's target under the workspace root. The block is then either applied hunk by hunk to
 * the file on disk or, when the file is absent, reduced to its added lines. Blocks that cannot be
 * resolved, read or applied, or that change nothing, are dropped and logged instead of failing the
 * call. ExtractTargetPaths reuses the same parser to list targets without touching disk.
 */
using System.Security.Cryptography;
using System.Text;
using GarneTo.Api.Contracts.Models;
using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent;

internal static class PendingApprovalPatchReconstructor
{
    public static IReadOnlyList<PendingApprovalPatch> TryCreateFromUnifiedDiff(
        string taskId,
        string approvalId,
        string workspaceRoot,
        string diff,
        string fallbackTargetPath,
        ILogger? logger = null)
    {
        // taskId is not checked here; it is only copied into the patches and log entries.
        if (string.IsNullOrWhiteSpace(approvalId) ||
            string.IsNullOrWhiteSpace(workspaceRoot) ||
            string.IsNullOrWhiteSpace(diff))
        {
            logger?.LogDebug(
                "Patch reconstruction not attempted. taskId={TaskId} hasApprovalId={HasApprovalId} hasWorkspaceRoot={HasWorkspaceRoot} diffLength={DiffLength}",
                taskId,
                !string.IsNullOrWhiteSpace(approvalId),
                !string.IsNullOrWhiteSpace(workspaceRoot),
                diff?.Length ?? 0);
            return Array.Empty<PendingApprovalPatch>();
        }

        // When the diff holds no usable "--- "/"+++ " pair, the fallback path turns the whole diff
        // into one block. That block still yields nothing unless it contains an "@@" hunk.
        var fileBlocks = ParseUnifiedDiffFileBlocks(diff, fallbackTargetPath);
        if (fileBlocks.Count == 0)
        {
            // No file block could be parsed from a non-empty diff and no fallback target applied,
            // so the approval carries no patch.
            logger?.LogWarning(
                "Patch reconstruction found no file blocks in a non-empty diff, so the approval will carry no patch. taskId={TaskId} diffLength={DiffLength} fallbackTargetPath={FallbackTargetPath}",
                taskId,
                diff.Length,
                fallbackTargetPath ?? "<none>");
            return Array.Empty<PendingApprovalPatch>();
        }

        var patches = new List<PendingApprovalPatch>();
        var droppedBlocks = 0;

        foreach (var block in fileBlocks)
        {
            // Drops are counted per block, so one bad file does not discard the patches already
            // built for the other files.
            var normalizedTarget = NormalizePath(block.TargetPath);
            if (string.IsNullOrWhiteSpace(normalizedTarget))
            {
                droppedBlocks++;
                logger?.LogWarning(
                    "Dropped a diff block with no target path. taskId={TaskId}",
                    taskId);
                continue;
            }

            // Null here covers targets outside the workspace, including absolute paths elsewhere
            // and "../" escapes.
            var resolvedPath = ResolveSafeWorkspacePath(workspaceRoot, normalizedTarget);
            if (string.IsNullOrWhiteSpace(resolvedPath))
            {
                droppedBlocks++;
                logger?.LogWarning(
                    "Dropped a diff block whose target resolves outside the workspace. taskId={TaskId} targetPath={TargetPath} workspaceRoot={WorkspaceRoot}",
                    taskId,
                    normalizedTarget,
                    workspaceRoot);
                continue;
            }

            // TargetPath is stored relative to the root with forward slashes. For example, root /w
            // and resolved /w/src/a.cs give "src/a.cs".
            var relativePathRaw = Path.GetRelativePath(workspaceRoot, resolvedPath);
            var relativePath = NormalizePath(relativePathRaw);
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                droppedBlocks++;
                logger?.LogWarning(
                    "Dropped a diff block whose target has no path relative to the workspace. taskId={TaskId} targetPath={TargetPath}",
                    taskId,
                    normalizedTarget);
                continue;
            }

            var fileExists = File.Exists(resolvedPath);
            // A missing file keeps originalContent empty. Its OriginalHash is then the hash of the
            // empty string, and the equality check below skips a new-file block that adds no
            // lines.
            var originalContent = string.Empty;
            string? proposedContent;
            if (fileExists)
            {
                try
                {
                    originalContent = File.ReadAllText(resolvedPath);
                }
                catch (Exception ex)
                {
                    droppedBlocks++;
                    logger?.LogWarning(
                        ex,
                        "Dropped a diff block whose target could not be read. taskId={TaskId} targetPath={TargetPath}",
                        taskId,
                        relativePath);
                    continue;
                }

                // Null means a hunk header could not be parsed or a context or removed line did
                // not match the current text. The patch is then dropped instead of being guessed.
                proposedContent = ApplyUnifiedDiffBlock(originalContent, block.Lines);
            }
            else
            {
                proposedContent = ExtractAddedContent(block.Lines);
            }

            if (proposedContent is null)
            {
                droppedBlocks++;
                logger?.LogWarning(
                    "Dropped a diff block that did not apply to the file on disk — its context does not match. taskId={TaskId} targetPath={TargetPath} blockLines={BlockLines}",
                    taskId,
                    relativePath,
                    block.Lines.Count);
                continue;
            }

            // This also skips a fallback block with no hunks: ApplyUnifiedDiffBlock ignores every
            // line before the first "@@", so it returns the original text unchanged.
            if (string.Equals(proposedContent, originalContent, StringComparison.Ordinal))
            {
                droppedBlocks++;
                logger?.LogInformation(
                    "Skipped a diff block that changes nothing. taskId={TaskId} targetPath={TargetPath}",
                    taskId,
                    relativePath);
                continue;
            }

            // PatchId numbers only the patches that are kept. With approval "A1", three blocks and
            // the middle one dropped, the ids are "A1:patch:0" and "A1:patch:1".
            patches.Add(new PendingApprovalPatch
            {
                TaskId = taskId,
                ApprovalId = approvalId,
                PatchId = $"{approvalId}:patch:{patches.Count}",
                WorkspaceRoot = workspaceRoot,
                TargetPath = relativePath,
                OriginalHash = ComputeSha256Hex(originalContent),
                ProposedHash = ComputeSha256Hex(proposedContent),
                ProposedContent = proposedContent,
                Diff = BuildUnifiedDiffForBlock(relativePath, block.Lines)
            });
        }

        if (droppedBlocks > 0)
        {
            logger?.LogWarning(
                "Patch reconstruction dropped {Dropped} of {Blocks} diff block(s); the approval carries {Patches}. taskId={TaskId}",
                droppedBlocks,
                fileBlocks.Count,
                patches.Count,
                taskId);
        }

        return patches;
    }

    /// <summary>
    /// Lists block targets after a/ and b/ stripping and slash normalization, de-duplicated without
    /// regard to case. There is no fallback target, no workspace resolution and no check that the
    /// files exist.
    /// </summary>
    public static IReadOnlyList<string> ExtractTargetPaths(string? diff)
    {
        if (string.IsNullOrWhiteSpace(diff))
        {
            return Array.Empty<string>();
        }

        return ParseUnifiedDiffFileBlocks(diff, null)
            .Select(block => NormalizePath(block.TargetPath))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string NormalizePath(string? path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().Replace('\\', '/');
    }

    /// <summary>
    /// The trailing separator on the prefix stops a sibling such as /repo/app2 from passing as
    /// inside /repo/app. Case is ignored only on Windows and macOS.
    /// </summary>
    private static string? ResolveSafeWorkspacePath(string workspaceRoot, string targetPath)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(targetPath))
        {
            return null;
        }

        var fullWorkspaceRoot = Path.GetFullPath(workspaceRoot);
        var workspacePrefix = Path.EndsInDirectorySeparator(fullWorkspaceRoot)
            ? fullWorkspaceRoot
            : fullWorkspaceRoot + Path.DirectorySeparatorChar;
        var normalizedTargetPath = NormalizePath(targetPath);
        var nativeTargetPath = normalizedTargetPath.Replace('/', Path.DirectorySeparatorChar);
        var pathComparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        // An absolute path outside the workspace is not rejected here. It falls through, and
        // Path.Combine keeps a rooted second argument as is, so the prefix check below drops it.
        if (Path.IsPathFullyQualified(nativeTargetPath))
        {
            var absoluteCandidate = Path.GetFullPath(nativeTargetPath);
            if (absoluteCandidate.StartsWith(workspacePrefix, pathComparison))
            {
                return absoluteCandidate;
            }
        }

        var workspaceRootName = Path.GetFileName(
            fullWorkspaceRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var relativeVariants = new List<string> { normalizedTargetPath };
        // Diffs may name paths from the workspace folder itself. With root /repo/app and target
        // "app/src/x.cs", both "app/src/x.cs" and "src/x.cs" are tried.
        if (!string.IsNullOrWhiteSpace(workspaceRootName) &&
            normalizedTargetPath.StartsWith(workspaceRootName + "/", StringComparison.OrdinalIgnoreCase))
        {
            relativeVariants.Add(normalizedTargetPath[(workspaceRootName.Length + 1)..]);
        }

        string? fallbackCandidate = null;
        foreach (var variant in relativeVariants.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var candidate = Path.GetFullPath(Path.Combine(
                fullWorkspaceRoot,
                variant.Replace('/', Path.DirectorySeparatorChar)));
            if (!candidate.StartsWith(workspacePrefix, pathComparison))
            {
                continue;
            }

            // The first variant that stays inside the workspace is kept as a fallback. An existing
            // file wins over it, so new files still resolve to the first in-workspace variant.
            fallbackCandidate ??= candidate;
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return fallbackCandidate;
    }

    private static IReadOnlyList<UnifiedDiffFileBlock> ParseUnifiedDiffFileBlocks(string diff, string? fallbackTargetPath)
    {
        var normalized = NormalizeLineEndings(diff);
        var lines = normalized.Split('\n');
        var blocks = new List<UnifiedDiffFileBlock>();

        for (var index = 0; index < lines.Length; index++)
        {
            // A block starts only where a "--- " line is directly followed by a "+++ " line. Lines
            // before the first such pair, such as git headers, are ignored.
            if (!lines[index].StartsWith("--- ", StringComparison.Ordinal) ||
                index + 1 >= lines.Length ||
                !lines[index + 1].StartsWith("+++ ", StringComparison.Ordinal))
            {
                continue;
            }

            var plusPath = lines[index + 1][4..];
            var targetPath = NormalizeDiffPath(plusPath);
            index += 2;
            var blockLines = new List<string>();
            while (index < lines.Length &&
                   !(lines[index].StartsWith("--- ", StringComparison.Ordinal) &&
                     index + 1 < lines.Length &&
                     lines[index + 1].StartsWith("+++ ", StringComparison.Ordinal)))
            {
                blockLines.Add(lines[index]);
                index++;
            }
            // Steps back one line because the for loop increments again, so the next "--- " line
            // that ended this block is examined as the start of the next block.
            index--;

            // A "+++ /dev/null" target, which marks a deleted file, normalizes to empty, so
            // deletions produce no block.
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                continue;
            }

            if (!blockLines.Any(line => line.StartsWith("@@", StringComparison.Ordinal)))
            {
                continue;
            }

            blocks.Add(new UnifiedDiffFileBlock(targetPath, blockLines));
        }

        if (blocks.Count == 0 && !string.IsNullOrWhiteSpace(fallbackTargetPath))
        {
            // The fallback block takes every diff line, headers included. Header lines before the
            // first "@@" are skipped when the block is applied.
            blocks.Add(new UnifiedDiffFileBlock(NormalizePath(fallbackTargetPath), lines));
        }

        return blocks;
    }

    private static string NormalizeDiffPath(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        var tabIndex = normalized.IndexOf('\t');
        if (tabIndex >= 0)
        {
            // Drops anything after a tab, such as a timestamp some tools append.
            // "b/src/a.cs\t2020" becomes "src/a.cs".
            normalized = normalized[..tabIndex].Trim();
        }

        if (string.Equals(normalized, "/dev/null", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        if (normalized.StartsWith("a/", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("b/", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[2..];
        }

        return NormalizePath(normalized);
    }

    private static string? ApplyUnifiedDiffBlock(string originalContent, IReadOnlyList<string> diffLines)
    {
        // Line endings are unified to "\n" for matching, and the CRLF flag is used at the end to
        // restore them.
        var hadCrLf = (originalContent ?? string.Empty).Contains("\r\n", StringComparison.Ordinal);
        var normalizedOriginal = NormalizeLineEndings(originalContent ?? string.Empty);
        var lines = normalizedOriginal.Length == 0
            ? new List<string>()
            : normalizedOriginal.Split('\n').ToList();

        // oldCursor indexes the edited list. offset is the net count of lines added minus removed
        // so far, which maps the original-file line numbers in later headers onto the edited list.
        var oldCursor = 0;
        var offset = 0;
        var sawHunk = false;

        foreach (var line in diffLines)
        {
            var current = line ?? string.Empty;
            if (current.StartsWith("@@", StringComparison.Ordinal))
            {
                if (!TryParseOldStart(current, out var oldStart))
                {
                    return null;
                }

                // For example, a first hunk that adds two lines leaves offset at 2, so a later "@@
                // -10,3 ..." starts at index 10 - 1 + 2 = 11. A header of "-0,0" clamps to index
                // 0.
                oldCursor = Math.Max(0, oldStart - 1 + offset);
                sawHunk = true;
                continue;
            }

            // Fully empty lines are skipped rather than treated as blank context, and lines before
            // the first header are ignored.
            if (!sawHunk || current.StartsWith("\\ No newline at end of file", StringComparison.Ordinal) || current.Length == 0)
            {
                continue;
            }

            var prefix = current[0];
            var payload = current.Length > 1 ? current[1..] : string.Empty;
            switch (prefix)
            {
                case ' ':
                    // Context must match exactly, case and whitespace included. Running past the
                    // end of the file also fails the whole block.
                    if (oldCursor >= lines.Count || !string.Equals(lines[oldCursor], payload, StringComparison.Ordinal))
                    {
                        return null;
                    }

                    oldCursor++;
                    break;
                case '-':
                    if (oldCursor >= lines.Count || !string.Equals(lines[oldCursor], payload, StringComparison.Ordinal))
                    {
                        return null;
                    }

                    // The cursor stays put after a removal, because the next original line shifts
                    // into this index.
                    lines.RemoveAt(oldCursor);
                    offset--;
                    break;
                case '+':
                    lines.Insert(oldCursor, payload);
                    oldCursor++;
                    offset++;
                    break;
            }
        }

        var result = string.Join("\n", lines);
        // CRLF files must be reassembled CRLF or later diff context lines stop matching.
        return hadCrLf ? result.Replace("\n", "\r\n", StringComparison.Ordinal) : result;
    }

    /// <summary>
    /// Used for files absent from disk. It keeps only "+" lines after the first hunk header and
    /// joins them with "\n", with no trailing newline.
    /// </summary>
    private static string ExtractAddedContent(IReadOnlyList<string> diffLines)
    {
        var added = new List<string>();
        var inHunk = false;

        foreach (var line in diffLines)
        {
            var current = line ?? string.Empty;
            if (current.StartsWith("@@", StringComparison.Ordinal))
            {
                inHunk = true;
                continue;
            }

            if (!inHunk || current.StartsWith("+++", StringComparison.Ordinal) || current.StartsWith("---", StringComparison.Ordinal) || current.StartsWith("\\ No newline at end of file", StringComparison.Ordinal))
            {
                continue;
            }

            if (current.Length > 0 && current[0] == '+')
            {
                added.Add(current[1..]);
            }
        }

        return string.Join("\n", added);
    }

    /// <summary>
    /// Reads the number after the first '-' in the header. "@@ -12,5 +12,6 @@" gives 12, while a
    /// header without a '-' and digits fails.
    /// </summary>
    private static bool TryParseOldStart(string hunkHeader, out int oldStart)
    {
        oldStart = 0;
        var dashIndex = hunkHeader.IndexOf('-');
        if (dashIndex < 0 || dashIndex + 1 >= hunkHeader.Length)
        {
            return false;
        }

        var startIndex = dashIndex + 1;
        var endIndex = startIndex;
        while (endIndex < hunkHeader.Length && char.IsDigit(hunkHeader[endIndex]))
        {
            endIndex++;
        }

        if (endIndex == startIndex)
        {
            return false;
        }

        return int.TryParse(hunkHeader[startIndex..endIndex], out oldStart);
    }

    private static string NormalizeLineEndings(string? value)
    {
        return (value ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal);
    }

    private static string ComputeSha256Hex(string? content)
    {
        var bytes = Encoding.UTF8.GetBytes(content ?? string.Empty);
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// The rebuilt diff always uses a/ and b/ headers with the resolved relative path, whatever
    /// prefixes the incoming diff used.
    /// </summary>
    private static string BuildUnifiedDiffForBlock(string targetPath, IReadOnlyList<string> lines)
    {
        var builder = new StringBuilder();
        builder.Append("--- a/").Append(targetPath).Append('\n');
        builder.Append("+++ b/").Append(targetPath).Append('\n');
        foreach (var line in lines)
        {
            builder.AppendLine(line);
        }

        return builder.ToString();
    }

    private readonly record struct UnifiedDiffFileBlock(string TargetPath, IReadOnlyList<string> Lines);
}
