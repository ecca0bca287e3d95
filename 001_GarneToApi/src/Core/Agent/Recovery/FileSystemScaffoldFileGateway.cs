using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Safety;
using GarneTo.Api.Core.Agent.Security;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// The real, disk-backed <see cref="IScaffoldFileGateway"/>. Every resolved path is run through a
/// containment check, so this can neither be steered outside the workspace root nor coaxed into
/// reading or clobbering a sibling project that happens to share its path prefix.
/// </summary>
public sealed class FileSystemScaffoldFileGateway : IScaffoldFileGateway
{
    private readonly ILogger<FileSystemScaffoldFileGateway>? _logger;

    public FileSystemScaffoldFileGateway(ILogger<FileSystemScaffoldFileGateway>? logger = null)
    {
        _logger = logger;
    }

    public string? Read(string workspaceRoot, string relativePath)
    {
        var fullPath = ResolveInside(workspaceRoot, relativePath);
        // A refused path and a missing file both return null, so a caller cannot tell them apart.
        if (fullPath is null || !File.Exists(fullPath))
        {
            return null;
        }

        try
        {
            return File.ReadAllText(fullPath);
        }
        catch
        {
            // Advisory only: returning null means the failure still points at the right file, just without
            // its content.
            return null;
        }
    }

    public IReadOnlyList<string> Apply(string workspaceRoot, IReadOnlyList<ScaffoldFileEdit> edits)
    {
        var applied = new List<string>();
        foreach (var edit in edits)
        {
            var fullPath = ResolveInside(workspaceRoot, edit.TargetPath);
            if (fullPath is null)
            {
                // Escapes the root, or names nothing: refused, and nothing is created or overwritten.
                continue;
            }

            // An edit that would re-write an existing credential is refused outright.
            if (RewritesAnExistingCredential(fullPath, edit.NewContent))
            {
                continue;
            }

            // <see cref="ResolveInside"/> only answers "does this name land inside the opened workspace";
            // <see cref="RunWritePolicy"/> is what refuses a contained write that is still not allowed,
            // naming the refused path.
            if (!RunWritePolicy.MayWrite(fullPath, nameof(FileSystemScaffoldFileGateway), out var refusal))
            {
                _logger?.LogWarning("{Refusal}", refusal);
                continue;
            }

            // Marks the write as one that went through the governed pipeline: which adapter wrote,
            // which path, how many characters.
            _logger?.LogInformation(
                "[WORKSPACEWRITE] writer={Writer} path={Path} bytes={Bytes}",
                nameof(FileSystemScaffoldFileGateway),
                fullPath,
                edit.NewContent?.Length ?? 0);

            try
            {
                var directory = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    // Missing parent folders are created, so an edit may introduce a new
                    // subdirectory inside the workspace.
                    Directory.CreateDirectory(directory);
                }

                // The write comes only after containment, credential and policy checks all pass,
                // in that order.
                File.WriteAllText(fullPath, edit.NewContent);

                // Read it straight back before claiming the file as applied, so "applied" can only mean
                // something actually reached disk.
                var written = File.ReadAllText(fullPath);
                // Ordinal comparison: any difference at all, including case or normalisation,
                // keeps the file out of the applied list even though it stays on disk.
                if (!string.Equals(written, edit.NewContent, StringComparison.Ordinal))
                {
                    _logger?.LogWarning(
                        "Scaffold write did not match what was written; not reporting it as applied. path={Path} expectedChars={ExpectedChars} actualChars={ActualChars}",
                        edit.TargetPath,
                        edit.NewContent.Length,
                        written.Length);
                    continue;
                }
                // Reported names use forward slashes with no leading slash, matching the form
                // ResolveInside combined, so callers see the same name whichever separator the
                // edit used.
                applied.Add(edit.TargetPath.Replace('\\', '/').TrimStart('/'));
            }
            catch (Exception exception)
            {
                // A file that cannot be written (locked, read-only, on a full disk) is simply
                // not reported as applied, and the failure is logged rather than swallowed.
                _logger?.LogWarning(
                    exception,
                    "Scaffold write failed; continuing with the remaining files. path={Path}",
                    edit.TargetPath);
            }
        }

        // Holds only edits that were written and read back identical, in input order; a duplicate
        // target can appear twice.
        return applied;
    }

    public IReadOnlyList<string> Delete(string workspaceRoot, IReadOnlyList<string> relativePaths)
    {
        var deleted = new List<string>();
        foreach (var relativePath in relativePaths)
        {
            var fullPath = ResolveInside(workspaceRoot, relativePath);
            // A file that is already absent is skipped and not reported as deleted.
            if (fullPath is null || !File.Exists(fullPath))
            {
                continue;
            }

            // WHY no credential guard here. Unlike an edit, a recovery deletion is only checked for
            // containment, and ResolveInside is what makes that check.

            try
            {
                File.Delete(fullPath);
                // Recorded only after File.Delete returns without throwing.
                deleted.Add(relativePath.Replace('\\', '/').TrimStart('/'));
            }
            catch
            {
                // Advisory, like the other writes here: a file that cannot be removed is simply not
                // reported as deleted.
            }
        }

        return deleted;
    }

    /// <summary>
    /// Refuses only an edit that would actually re-write a credential: one that would replace or drop a
    /// secret the existing file already holds. A brand-new file, or an edit that leaves the existing
    /// secrets in place, is not blocked by this.
    /// </summary>
    /// <remarks>
    /// WHY this compares what is there against what would be there, rather than flagging any edit that names
    /// a secret. Recovery has to be able to write a file that merely declares its keys; what must be refused
    /// is the edit that changes or removes a secret the file already holds.
    /// </remarks>
    internal static bool RewritesAnExistingCredential(string fullPath, string newContent)
    {
        string existing;
        try
        {
            if (!File.Exists(fullPath))
            {
                return false;
            }

            existing = File.ReadAllText(fullPath);
        }
        catch
        {
            // An existing file that cannot be read is not treated as holding secrets, so the edit
            // proceeds to the write policy.
            return false;
        }

        var scanner = new GarneTo.Api.Enterprise.Security.SecretScanner();
        var before = scanner.Scan(existing, fullPath);
        if (before.Count == 0)
        {
            return false;
        }

        // Null new content is scanned as empty, so it counts as dropping every existing secret.
        var after = scanner.Scan(newContent ?? string.Empty, fullPath)
            .Select(finding => finding.Evidence)
            .ToHashSet(StringComparer.Ordinal);

        // Rewriting every byte is fine so long as each secret that was there is still there.
        return before.Any(finding => !after.Contains(finding.Evidence));
    }

    /// <summary>
    /// Containment rule: the resolved path must be an actual child of the workspace root. Returning
    /// <c>null</c> is the single place the refusal policy lives, so read, apply and delete all
    /// inherit it.
    /// </summary>
    private static string? ResolveInside(string workspaceRoot, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }

        try
        {
            var fullRoot = Path.GetFullPath(workspaceRoot);
            // Leading slashes are trimmed so Path.Combine cannot treat the name as rooted and
            // discard the workspace root; GetFullPath then collapses ".." before the prefix test.
            var fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativePath.Replace('\\', '/').TrimStart('/')));
            var rootWithSeparator = fullRoot.EndsWith(Path.DirectorySeparatorChar)
                ? fullRoot
                : fullRoot + Path.DirectorySeparatorChar;

            // The separator suffix keeps a sibling such as "root-other" from passing as inside
            // "root"; the root path itself also fails, since it lacks the trailing separator.
            return fullPath.StartsWith(
                    rootWithSeparator,
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                ? fullPath
                : null;
        }
        catch
        {
            // Any path the runtime cannot normalise counts as outside the workspace.
            return null;
        }
    }
}
