using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Judges a proposed change by whether the project still compiles once the change is in place, BEFORE the
/// change is put in front of the user. The model proposes; this is the gate.
///
/// The project is checked as it would be once the change lands. A scratch copy of the workspace gets the
/// proposed change applied and the project's own pipeline runs over it. When it fails, ScaffoldBuildRepairLoop
/// repairs the copy until it compiles. Sometimes it cannot, and the change is reported as not compiling, with the
/// errors first seen.
///
/// The live workspace is read-only through this: the proposed files are written into the copy, and the copy is
/// removed afterwards.
///
/// NotCheckable is deliberate. A workspace with no compile-only build work, a project that does not compile
/// without the change either, or a copy too large to duplicate proves nothing, so the change is shown to the
/// user exactly as it would have been shown before. The gate only ever withholds a change it has actually
/// watched fail its own check.
/// </summary>
public sealed class PreApprovalCompileCheck
{
    /// <summary>
    /// Only files count toward this limit. Directories do not.
    /// </summary>
    private const int MaxFilesCopied = 20000;
    /// <summary>
    /// 314572800 bytes is 300 × 1024 × 1024, so 300 MiB of file content. Sizes are summed before
    /// each file is copied.
    /// </summary>
    private const long MaxBytesCopied = 314572800L;

    private readonly ScaffoldBuildRepairLoop _loop;
    private readonly string _shadowParent;
    private readonly ILogger<PreApprovalCompileCheck>? _logger;

    public PreApprovalCompileCheck(
        ScaffoldBuildRepairLoop loop,
        string? shadowParent = null,
        ILogger<PreApprovalCompileCheck>? logger = null)
    {
        _loop = loop;
        _shadowParent = shadowParent
            ?? Path.Combine(Path.GetTempPath(), "garneto-precompile");
        _logger = logger;
    }

    public async Task<PreApprovalCompileResult> CheckAsync(
        string workspaceRoot,
        IReadOnlyList<ProposedFile> proposed,
        int maxRepairAttempts,
        CancellationToken cancellationToken = default)
    {
        // Blank paths are dropped. Paths that match after normalizing, ignoring case, collapse to
        // one entry, and the last one proposed wins. For example, "src\a.cs" and "/src/A.cs" both
        // become "src/a.cs" up to case.
        var files = proposed
            .Where(file => !string.IsNullOrWhiteSpace(file.RelativePath))
            .GroupBy(file => Normalize(file.RelativePath!), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().ProposedContent, StringComparer.OrdinalIgnoreCase);

        // Nothing usable was proposed, or there is no workspace to copy.
        if (files.Count == 0 || string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
        {
            return PreApprovalCompileResult.NotCheckable;
        }

        var buildFileSet = ScaffoldBuildPlanner.ResolveBuildFileSet(workspaceRoot, files.Keys);
        // No compile-only work here means there is nothing for the check to run.
        if (ScaffoldBuildPlanner.PlanCompileOnly(workspaceRoot, buildFileSet).Count == 0)
        {
            return PreApprovalCompileResult.NotCheckable;
        }

        // Each call gets its own folder under the shared parent, named by 12 hex characters of a
        // new GUID, so concurrent checks do not collide.
        var shadow = Path.Combine(_shadowParent, Guid.NewGuid().ToString("N")[..12]);
        // Created outside the try so the finally can remove any link made before a copy that was
        // abandoned partway.
        var links = new List<string>();
        try
        {
            // A false return can leave a partial copy behind. The finally still removes it.
            if (!CopyWorkspace(workspaceRoot, shadow, links))
            {
                // Too large to duplicate within budget. A partial copy would report the project as failing for
                // reasons that are not the change's, so there is no check to make.
                return PreApprovalCompileResult.NotCheckable;
            }

            // Verification covers both the planner's build files and every proposed path, even
            // ones the planner did not list.
            var tracked = buildFileSet
                .Concat(files.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            WriteAll(shadow, files);
            // This first pass only verifies. Repair is held back until the baseline below shows
            // the failure belongs to the change.
            var before = await _loop.Verifier
                .VerifyAsync(shadow, tracked, cancellationToken, stage: ScaffoldVerificationStage.Code)
                .ConfigureAwait(false);

            if (!before.Verified)
            {
                // The verification itself did not complete over the copy. That says nothing about the change,
                // so the change is not checkable.
                return PreApprovalCompileResult.NotCheckable;
            }
            if (!before.AnyFailed)
            {
                return new PreApprovalCompileResult(
                    PreApprovalCompileOutcome.Compiles,
                    new Dictionary<string, string>(),
                    string.Empty,
                    0);
            }

            // Captured before any restore or repair, so the reported errors are the ones the
            // change caused as proposed.
            var firstErrors = before.Summarize();

            // The copy is put back to what the workspace is right now and re-verified. A project that already
            // failed before the change says nothing about the change, and the change goes out as it would have
            // before this gate existed.
            var originals = files.Keys.ToDictionary(path => path, path => ReadOrNull(workspaceRoot, path), StringComparer.OrdinalIgnoreCase);
            // A path with no file in the workspace maps to null here, and the proposed file is
            // deleted from the copy.
            RestoreAll(shadow, originals);

            var baseline = await _loop.Verifier
                .VerifyAsync(shadow, tracked, cancellationToken, stage: ScaffoldVerificationStage.Code)
                .ConfigureAwait(false);
            // A baseline that fails, or does not finish verifying, makes the change's failure
            // meaningless.
            if (!baseline.Verified || baseline.AnyFailed)
            {
                _logger?.LogInformation(
                    "Pre-approval compile: the project does not compile without the change either; not checkable. workspace={Workspace}",
                    workspaceRoot);
                return PreApprovalCompileResult.NotCheckable;
            }

            // The copy holds the baseline at this point, so the change has to be written again
            // before repair.
            WriteAll(shadow, files);

            // Repair runs only on the copy and is bounded by maxRepairAttempts.
            var report = await _loop.VerifyAndRepairAsync(
                    shadow,
                    tracked,
                    maxRepairAttempts,
                    cancellationToken,
                    stage: ScaffoldVerificationStage.Code)
                .ConfigureAwait(false);

            // Repair gave up. No files are offered, and the errors are the ones from before any
            // repair.
            if (!report.Verification.Verified || report.Verification.AnyFailed)
            {
                return new PreApprovalCompileResult(
                    PreApprovalCompileOutcome.DoesNotCompile,
                    new Dictionary<string, string>(),
                    firstErrors,
                    report.RepairAttempts);
            }

            var changed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Covers the proposed files plus any file the repair reports touching. A file absent
            // from the copy afterwards is skipped. Proposed files are compared with the proposal,
            // and other files with the live workspace.
            foreach (var path in files.Keys.Concat(report.RepairedFiles.Select(Normalize)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var repaired = ReadOrNull(shadow, path);
                if (repaired is null)
                {
                    continue;
                }

                var original = files.TryGetValue(path, out var proposedContent)
                    ? proposedContent
                    : ReadOrNull(workspaceRoot, path);
                if (!string.Equals(repaired, original, StringComparison.Ordinal))
                {
                    // Only files whose text actually differs are returned.
                    changed[path] = repaired;
                }
            }

            _logger?.LogInformation(
                "Pre-approval compile: repaired in a copy. workspace={Workspace} attempts={Attempts} files={Files}",
                workspaceRoot, report.RepairAttempts, string.Join(", ", changed.Keys));

            // When every file still matches the proposal or the workspace, there is no repaired
            // content to show, and the outcome stays DoesNotCompile.
            return new PreApprovalCompileResult(
                changed.Count == 0 ? PreApprovalCompileOutcome.DoesNotCompile : PreApprovalCompileOutcome.RepairedToCompile,
                changed,
                firstErrors,
                report.RepairAttempts);
        }
        finally
        {
            // Runs on every exit path, including cancellation and exceptions from the verifier.
            RemoveShadow(shadow, links);
        }
    }

    /// <summary>
    /// Copies the workspace into <paramref name="destination"/>, iteratively, since directory trees are routinely
    /// deep enough to overflow the stack under recursion, and within an entry budget so a pathological workspace
    /// degrades to "not checkable" rather than doubling the disk or the clock.
    ///
    /// Directories that are themselves reparse points are left out. node_modules is not copied: it is recreated as
    /// a symlink inside the copy pointing at the workspace's own, and <paramref name="links"/> records each link so
    /// only the link itself is removed afterwards and never its target. When no link can be made it is left out.
    /// </summary>
    private bool CopyWorkspace(string source, string destination, List<string> links)
    {
        var entries = 0;
        long bytes = 0;
        // An explicit stack visits the tree depth-first.
        var pending = new Stack<(string Source, string Destination)>();
        pending.Push((source, destination));
        while (pending.Count > 0)
        {
            var (src, dst) = pending.Pop();
            Directory.CreateDirectory(dst);

            foreach (var file in Directory.EnumerateFiles(src))
            {
                var info = new FileInfo(file);
                // The check runs before the file is copied, so the limit is never exceeded on
                // disk.
                if (++entries > MaxFilesCopied || (bytes += info.Length) > MaxBytesCopied)
                {
                    _logger?.LogInformation(
                        "Pre-approval compile: workspace too large to copy; not checkable. workspace={Workspace}",
                        source);
                    return false;
                }

                // The destination directory was just created and is unique, so no overwrite is
                // needed.
                File.Copy(file, Path.Combine(dst, info.Name));
            }

            foreach (var directory in Directory.EnumerateDirectories(src))
            {
                var info = new DirectoryInfo(directory);
                // Linked directories are never entered, so the walk cannot leave the workspace or
                // loop through a link cycle.
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    continue;
                }

                if (info.Name.Equals("node_modules", StringComparison.OrdinalIgnoreCase))
                {
                    // Recreated as a link rather than copied.
                    var linkPath = Path.Combine(dst, info.Name);
                    try
                    {
                        // The link lives in the copy and points at the live node_modules. It is
                        // recorded only when creation succeeds.
                        Directory.CreateSymbolicLink(linkPath, directory);
                        links.Add(linkPath);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Couldn't link; the directory is left out of the copy.
                    }

                    continue;
                }

                // Names match at any depth and ignore case, so a nested "src/bin" is skipped too.
                if (NotCopied.Contains(info.Name))
                {
                    continue;
                }

                pending.Push((directory, Path.Combine(dst, info.Name)));
            }
        }

        return true;
    }

    /// <summary>
    /// Removes the prepared copy. The symlinks recorded while it was being made come out first, each on its own,
    /// so that deleting the directory never follows a link into the live workspace's node_modules. A link that
    /// cannot be removed is ignored.
    ///
    /// The directory delete is retried, since the compile that just ran over the copy can leave it locked for a
    /// moment. A directory that still cannot be removed after the retries is logged rather than thrown.
    /// </summary>
    private void RemoveShadow(string shadow, IReadOnlyList<string> links)
    {
        foreach (var link in links)
        {
            try
            {
                // Without the recursive flag this removes only the link, not the live directory it
                // points to.
                Directory.Delete(link);
            }
            catch (Exception)
            {
                // Ignored; the directory delete below still runs.
            }
        }

        // At most three attempts, 200 ms apart. The loop stops as soon as the folder is gone.
        for (var attempt = 0; attempt < 3 && Directory.Exists(shadow); attempt++)
        {
            try
            {
                Directory.Delete(shadow, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The third failure is logged and left. The caller still gets its result.
                if (attempt == 2)
                {
                    _logger?.LogInformation("Pre-approval compile: could not remove the copy at {Shadow}.", shadow);
                    return;
                }

                // This blocks the thread, because it runs inside the finally of an async method.
                Thread.Sleep(200);
            }
        }
    }

    private static void WriteAll(string root, IReadOnlyDictionary<string, string> files)
    {
        foreach (var (path, content) in files)
        {
            var full = Full(root, path);
            // Creates parent folders for files that are new in the proposal.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, content);
        }
    }

    private static void RestoreAll(string root, IReadOnlyDictionary<string, string?> originals)
    {
        foreach (var (path, content) in originals)
        {
            var full = Full(root, path);
            if (content is null)
            {
                File.Delete(full);
                continue;
            }

            File.WriteAllText(full, content);
        }
    }

    private static string? ReadOrNull(string root, string path)
    {
        try
        {
            var full = Full(root, path);
            return File.Exists(full) ? File.ReadAllText(full) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string Full(string root, string path) =>
        Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));

    private static string Normalize(string path) => path.Replace('\\', '/').TrimStart('/');

    // The verifier's own trees, plus the bulky build and install directories. node_modules is linked into the copy
    // rather than copied, and left out when no link can be made.
    private static readonly HashSet<string> NotCopied = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin", "obj", "node_modules", ".git", ".garneto", ".vs", ".idea",
        ".next", "dist", "coverage", "TestResults", ".venv", "venv", "__pycache__"
    };

}
