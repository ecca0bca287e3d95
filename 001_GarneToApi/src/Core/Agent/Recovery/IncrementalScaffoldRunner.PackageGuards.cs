/*
 * Post-generation guard steps for incremental scaffolding. RunAndroidStepAsync turns one build
 * check into a short phrase, and FindAndroidSdk returns the first existing SDK directory. The
 * remaining steps prune unreferenced files, rewrite package.json build scripts and dependency
 * versions, relax tsconfig unused-code checks, and close .NET gaps: missing implementations and
 * dependency-injection registrations. Steps that change a file build a line diff from the old
 * content, apply the new text through _files, then report it through the `report` callback. The
 * shared `created` list is shortened by pruning and extended by completeness edits. The prune,
 * sanitize and completeness steps log and swallow their own failures, but let
 * ManagedCreditsExhaustedException escape.
 */
using Microsoft.Extensions.Logging;
using GarneTo.Api.Infrastructure.LLM.Cloud;

namespace GarneTo.Api.Core.Agent.Recovery;

public sealed partial class IncrementalScaffoldRunner
{
    /// <summary>
    /// Runs one check through the verifier and returns null on success, or a clause that completes
    /// a sentence about why the step failed, which is why each message starts in lower case and
    /// ends with a full stop.
    /// </summary>
    private async Task<string> RunAndroidStepAsync(string workspaceRoot, BuildCheck check, CancellationToken cancellationToken)
    {
        var checks = await _repair.Verifier.RunChecksAsync(workspaceRoot, [check], cancellationToken).ConfigureAwait(false);
        // The verifier is given exactly one check, so only the first result matters; an empty
        // result set means nothing ran.
        var result = checks.FirstOrDefault();
        if (result is null)
        {
            return "the command did not run.";
        }

        if (result.Status == ScaffoldCheckStatus.Passed)
        {
            return null;
        }

        if (result.Status == ScaffoldCheckStatus.Skipped)
        {
            return "Node isn't available to run it.";
        }

        // A null Timeout is reported as "0 minutes"; a 600-second timeout gives TotalMinutes 10
        // and reads "10 minutes", because the "0" format drops the decimals.
        if (result.TimedOut)
        {
            return $"it was still running after {check.Timeout?.TotalMinutes ?? 0:0} minutes.";
        }

        // The full output is logged before it is reduced to one line, so the complete diagnostic
        // stays in the log.
        _logger?.LogWarning("Android step '{Label}' failed. output={Output}", check.Label, result.DiagnosticOutput);
        // Prefers the diagnostic output and falls back to Detail only when it is blank. After
        // splitting on newlines, trimming and dropping empty lines, the last remaining line is
        // kept.
        var lastLine = (string.IsNullOrWhiteSpace(result.DiagnosticOutput) ? result.Detail : result.DiagnosticOutput)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault();
        if (string.IsNullOrWhiteSpace(lastLine))
        {
            return "the command failed.";
        }

        // Caps the quoted line at 240 characters: a 300-character line keeps its first 240
        // characters and gets an ellipsis, while a 100-character line is quoted whole.
        return "the last thing it said was \"" + (lastLine.Length > 240 ? lastLine[..240] + "…" : lastLine) + "\".";
    }

    /// <summary>
    /// Environment reads and directory checks are passed in as delegates so the search can be
    /// driven without touching the real machine. The result is null when no candidate exists.
    /// </summary>
    internal static string FindAndroidSdk(Func<string, string> environment, Func<string, bool> directoryExists)
    {
        // Candidate order is the precedence order: explicit environment variables first, then the
        // Windows local-app-data layout, then the home-directory layouts.
        var candidates = new List<string>
        {
            environment("ANDROID_HOME"),
            environment("ANDROID_SDK_ROOT"),
        };

        var localAppData = environment("LOCALAPPDATA");
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            candidates.Add(Path.Combine(localAppData, "Android", "Sdk"));
        }

        // USERPROFILE is consulted only when HOME yields null, not when it yields an empty string.
        var home = environment("HOME") ?? environment("USERPROFILE");
        if (!string.IsNullOrWhiteSpace(home))
        {
            // Two layouts are tried under the same home: the Library/Android/sdk form first, then
            // Android/Sdk.
            candidates.Add(Path.Combine(home, "Library", "Android", "sdk"));
            candidates.Add(Path.Combine(home, "Android", "Sdk"));
        }

        // Blank entries, such as unset variables, are skipped before the directory check is called
        // on them.
        return candidates.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate) && directoryExists(candidate));
    }

    /// <summary>
    /// Deletes created files that the reachability guard reports as unreferenced, except files
    /// IsShippedAndroidFile protects for the applied modules. Any failure is logged and scaffolding
    /// continues.
    /// </summary>
    private async Task PruneOrphanSourceFilesAsync(
        string workspaceRoot,
        List<string> created,
        Func<ScaffoldProgress, Task> report,
        IReadOnlyCollection<string> appliedModules = null)
    {
        try
        {
            // A null extension filter reads every created file, not just one language, so the
            // reachability analysis sees the whole app.
            var snapshots = ReadCreatedFiles(workspaceRoot, created, extensionFilter: null);
            var candidates = ScaffoldReachabilityGuard.FindPrunableOrphans(snapshots)
                .Where(path => !IsShippedAndroidFile(path, appliedModules))
                .ToArray();
            if (candidates.Length == 0)
            {
                return;
            }

            // Only paths the file service reports as actually deleted are treated as removed; a
            // requested path that was not deleted stays in `created`.
            var deleted = _files.Delete(workspaceRoot, candidates);
            if (deleted.Count == 0)
            {
                return;
            }

            // Both sides are normalized and compared case-insensitively, so a `created` entry with
            // different slashes or casing still matches its deleted path.
            var removedSet = new HashSet<string>(deleted.Select(NormalizePath), StringComparer.OrdinalIgnoreCase);
            created.RemoveAll(path => removedSet.Contains(NormalizePath(path)));

            // Names at most six files: nine deletions list the first six and append " and 3 more".
            var headline = string.Join(", ", deleted.Take(6));
            var overflow = deleted.Count > 6 ? $" and {deleted.Count - 6} more" : string.Empty;
            await report(ScaffoldProgress.Cleanup(
                $"Removed {deleted.Count} duplicate/unused file{(deleted.Count == 1 ? string.Empty : "s")} " +
                $"that nothing in the app imports ({headline}{overflow}) — they were dead code that would only break the build.")).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Scaffold orphan-prune backstop failed; continuing.");
        }
    }

    /// <summary>
    /// For each created package.json, asks the sanitizer for a rewritten build script. Files for
    /// which it returns null or identical text are left untouched.
    /// </summary>
    private async Task SanitizePackageScriptsAsync(
        string workspaceRoot,
        List<string> created,
        Func<ScaffoldProgress, Task> report)
    {
        try
        {
            // ToArray snapshots the matches before the loop, which awaits between reads and
            // writes.
            foreach (var path in created.Where(IsPackageJson).ToArray())
            {
                var content = _files.Read(workspaceRoot, path);
                var fixedContent = ScaffoldPackageScriptSanitizer.SanitizeBuildScripts(content);
                if (fixedContent is null || fixedContent == content)
                {
                    continue;
                }

                await report(ScaffoldProgress.Note(
                    $"The '{path}' build script deletes and reinstalls dependencies with a Unix-only command (rm -rf) before building, " +
                    "which fails on other operating systems and would break the build — simplifying it to run the bundler directly so it works on any platform.")).ConfigureAwait(false);
                // The diff is built from the content read before Apply, so it shows the old text
                // against the sanitized text.
                var op = ScaffoldLineDiff.Build(NormalizePath(path), content, fixedContent);
                _files.Apply(workspaceRoot, [new ScaffoldFileEdit(path, fixedContent)]);
                await report(ScaffoldProgress.Edit("Editing " + path, path, op)).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Scaffold package-script sanitize failed; continuing.");
        }
    }

    /// <summary>
    /// Unlike the script step, this one finds package.json files by walking the disk, so packages
    /// not listed in `created` are normalized too.
    /// </summary>
    private async Task SanitizeDependencyVersionsAsync(
        string workspaceRoot,
        List<string> created,
        Func<ScaffoldProgress, Task> report)
    {
        try
        {
            var packageJsonPaths = DiscoverPackageJsonPaths(workspaceRoot);
            _logger?.LogInformation(
                "Dependency-version normalize: scanning {Count} package.json file(s). paths=[{Paths}]",
                packageJsonPaths.Count,
                string.Join(", ", packageJsonPaths));

            foreach (var path in packageJsonPaths)
            {
                // Read the on-disk file rather than relying on content captured at creation time.
                var content = _files.Read(workspaceRoot, path);
                if (string.IsNullOrWhiteSpace(content))
                {
                    _logger?.LogInformation("Dependency-version normalize: {Path} empty/unreadable; skipping.", path);
                    continue;
                }

                // The package directory is taken from the normalized path: "apps/web/package.json"
                // gives "apps/web", and a root "package.json" gives an empty string, meaning the
                // workspace root.
                var normalizedPath = NormalizePath(path);
                var lastSlash = normalizedPath.LastIndexOf('/');
                var dir = lastSlash < 0 ? string.Empty : normalizedPath[..lastSlash];

                // The first non-blank config wins, in the listed order, so a .js config shadows
                // .cjs, .mjs and .ts configs in the same directory.
                var postcssConfig = ReadFirstExisting(
                    workspaceRoot,
                    dir,
                    "postcss.config.js",
                    "postcss.config.cjs",
                    "postcss.config.mjs",
                    "postcss.config.ts");

                // Read the CSS from disk under the package directory, not just from `created`:
                // app files may already exist on disk and entry CSS names vary.
                var cssText = ReadDirCssFromDisk(workspaceRoot, dir);

                // The normalizer gets the manifest plus the PostCSS config and CSS text, either of
                // which may be null; a null or unchanged result means nothing is written.
                var fixedContent = ScaffoldDependencyNormalizer.Normalize(content, postcssConfig, cssText);
                _logger?.LogInformation(
                    "Dependency-version normalize: {Path} changed={Changed} (postcssFound={Pcss} cssLen={CssLen})",
                    path,
                    fixedContent != null && fixedContent != content,
                    postcssConfig != null,
                    cssText?.Length ?? 0);
                if (fixedContent is null || fixedContent == content)
                {
                    continue;
                }

                await report(ScaffoldProgress.Note(
                    $"'{path}' pinned volatile dependency versions (e.g. \"latest\") to reproducible, config-compatible ranges — " +
                    "a mismatched Tailwind major would otherwise fail the build and stop the app rendering.")).ConfigureAwait(false);
                var op = ScaffoldLineDiff.Build(NormalizePath(path), content, fixedContent);
                _files.Apply(workspaceRoot, [new ScaffoldFileEdit(path, fixedContent)]);
                await report(ScaffoldProgress.Edit("Editing " + path, path, op)).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Scaffold dependency-version normalize failed; continuing.");
        }
    }

    /// <summary>
    /// Runs straight over the file system rather than through _files, so read or write failures on
    /// one tsconfig skip only that file.
    /// </summary>
    private async Task SanitizeTsconfigStrictnessAsync(string workspaceRoot, Func<ScaffoldProgress, Task> report)
    {
        // noUnusedLocals / noUnusedParameters turn stray unused vars into hard TS errors.
        // Disable them in every tsconfig in the workspace so generated code still compiles;
        // tsconfig files can live in nested packages, so walk the whole tree.
        try
        {
            var rootFull = Path.GetFullPath(workspaceRoot);
            if (!Directory.Exists(rootFull))
            {
                return;
            }

            // The pattern also matches variants such as tsconfig.app.json. Any path segment in
            // DependencyScanExcludedDirs removes the file.
            var tsconfigs = Directory.EnumerateFiles(rootFull, "tsconfig*.json", SearchOption.AllDirectories)
                .Where(full => !full.Replace('\\', '/').Split('/').Any(segment => DependencyScanExcludedDirs.Contains(segment, StringComparer.OrdinalIgnoreCase)))
                .ToArray();

            foreach (var full in tsconfigs)
            {
                string content;
                try
                {
                    content = File.ReadAllText(full);
                }
                catch
                {
                    continue;
                }

                // Only the value true is rewritten, and the whitespace around the colon is
                // normalized: `"noUnusedLocals" : true` becomes `"noUnusedLocals": false`. A value
                // already false is left as it is.
                var fixedContent = System.Text.RegularExpressions.Regex.Replace(
                    content,
                    @"""(noUnusedLocals|noUnusedParameters)""\s*:\s*true",
                    "\"$1\": false");
                // Ordinal comparison detects an unchanged file, so files without these flags are
                // neither written nor reported.
                if (string.Equals(fixedContent, content, StringComparison.Ordinal))
                {
                    continue;
                }

                try
                {
                    File.WriteAllText(full, fixedContent);
                }
                catch
                {
                    continue;
                }

                // The report uses the path relative to the workspace root with forward slashes,
                // matching how other steps name files.
                var rel = Path.GetRelativePath(rootFull, full).Replace('\\', '/');
                await report(ScaffoldProgress.Note(
                    $"Relaxed unused-code checks in '{rel}' so a stray unused import doesn't fail the build.")).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Scaffold tsconfig-strictness normalize failed; continuing.");
        }
    }

    /// <summary>
    /// Returns the content of the first named file under `dir` that reads as non-blank. A blank
    /// file counts as missing, and null means none matched.
    /// </summary>
    private string ReadFirstExisting(string workspaceRoot, string dir, params string[] names)
    {
        foreach (var name in names)
        {
            // An empty `dir` means the workspace root, so no leading slash is added.
            var candidate = string.IsNullOrEmpty(dir) ? name : dir + "/" + name;
            var content = _files.Read(workspaceRoot, candidate);
            if (!string.IsNullOrWhiteSpace(content))
            {
                return content;
            }
        }

        return null;
    }

    // Reads up to six created CSS files under `dir` (or anywhere when `dir` is empty) and
    // joins their text. Returns null when no created CSS file matches.
    private string ReadSiblingCss(string workspaceRoot, List<string> created, string dir)
    {
        // The trailing slash stops a `dir` of "app" from matching files under "application".
        var prefix = string.IsNullOrEmpty(dir) ? string.Empty : dir + "/";
        var paths = created
            .Select(NormalizePath)
            .Where(p => p.EndsWith(".css", StringComparison.OrdinalIgnoreCase)
                        && (prefix.Length == 0 || p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            .Take(6)
            .ToArray();
        // The cap of six is applied to paths before reading, so blank files still count toward it;
        // if all are blank the result is an empty string rather than null.
        if (paths.Length == 0)
        {
            return null;
        }

        var chunks = paths
            .Select(p => _files.Read(workspaceRoot, p))
            .Where(c => !string.IsNullOrWhiteSpace(c));
        return string.Join("\n", chunks);
    }

    /// <summary>
    /// Matches on the last normalized segment only, so "web/Package.JSON" counts but
    /// "package.json.bak" does not.
    /// </summary>
    private static bool IsPackageJson(string path)
    {
        var segments = NormalizePath(path).Split('/');
        return segments.Last().Equals("package.json", StringComparison.OrdinalIgnoreCase);
    }

    // Disk-backed discovery of every package.json under the workspace, skipping excluded
    // directories. Returns workspace-relative paths with forward slashes.
    private IReadOnlyList<string> DiscoverPackageJsonPaths(string workspaceRoot)
    {
        // Any enumeration error, such as an unreadable subdirectory, is logged and turns into an
        // empty list, so the caller simply scans nothing.
        try
        {
            if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
            {
                return Array.Empty<string>();
            }

            var rootFull = Path.GetFullPath(workspaceRoot);
            return Directory.EnumerateFiles(rootFull, "package.json", SearchOption.AllDirectories)
                .Where(full =>
                {
                    var rel = Path.GetRelativePath(rootFull, full).Replace('\\', '/');
                    // Exclusion is checked on the relative path's segments, so only directories
                    // inside the workspace can exclude a file.
                    return !rel.Split('/').Any(segment => DependencyScanExcludedDirs.Contains(segment, StringComparer.OrdinalIgnoreCase));
                })
                .Select(full => Path.GetRelativePath(rootFull, full).Replace('\\', '/'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Dependency-version normalize: package.json discovery failed.");
            return Array.Empty<string>();
        }
    }

    // Disk-backed CSS read of a directory and its descendants, skipping the excluded
    // directories. Returns the concatenated CSS text of up to eight files, or null when
    // nothing was found.
    private string ReadDirCssFromDisk(string workspaceRoot, string dir)
    {
        try
        {
            // An empty `dir` scans the whole workspace; otherwise the forward-slash relative
            // directory is converted to the platform separator before combining.
            var startPath = string.IsNullOrEmpty(dir)
                ? Path.GetFullPath(workspaceRoot)
                : Path.GetFullPath(Path.Combine(workspaceRoot, dir.Replace('/', Path.DirectorySeparatorChar)));
            if (!Directory.Exists(startPath))
            {
                return null;
            }

            // At most eight CSS files are taken, in enumeration order, after the exclusion filter.
            var cssFiles = Directory.EnumerateFiles(startPath, "*.css", SearchOption.AllDirectories)
                .Where(full => !full.Replace('\\', '/').Split('/').Any(seg => DependencyScanExcludedDirs.Contains(seg, StringComparer.OrdinalIgnoreCase)))
                .Take(8)
                .ToArray();
            if (cssFiles.Length == 0)
            {
                return null;
            }

            var chunks = cssFiles
                .Select(full => { try { return File.ReadAllText(full); } catch { return null; } })
                .Where(c => !string.IsNullOrWhiteSpace(c));
            return string.Join("\n", chunks);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Analyzes the created .cs files and, if gaps exist, runs up to CompletenessAttempts rounds of
    /// model generation followed by deterministic registration. It stops as soon as analysis finds
    /// no gaps, and otherwise reports what remains.
    /// </summary>
    private async Task EnforceCompletenessAsync(
        string workspaceRoot,
        List<string> created,
        string entitySchema,
        Func<ScaffoldProgress, Task> report,
        CancellationToken cancellationToken)
    {
        try
        {
            var snapshots = ReadCreatedFiles(workspaceRoot, created, ".cs");
            var gaps = ScaffoldCompletenessGuard.AnalyzeDotNet(snapshots);
            if (!gaps.HasGaps)
            {
                return;
            }

            _logger?.LogInformation(
                "Scaffold completeness gaps: {Unimplemented} unimplemented, {Unregistered} unregistered.",
                gaps.UnimplementedInterfaces.Count,
                gaps.UnregisteredImplementations.Count);

            await report(ScaffoldProgress.Note(BuildCompletenessNote(gaps))).ConfigureAwait(false);

            // Backstop generation: ask the model for only the missing plumbing, not a rewrite
            // of the whole backend.
            for (var attempt = 1; attempt <= CompletenessAttempts; attempt++)
            {
                // Snapshots are re-read every round because the previous round's edits changed the
                // files on disk.
                snapshots = ReadCreatedFiles(workspaceRoot, created, ".cs");
                // Only the files the latest analysis marks as relevant are sent as context,
                // keeping the request focused on the missing plumbing.
                var relevant = snapshots.Where(s => gaps.RelevantFilePaths.Contains(s.RelativePath, StringComparer.OrdinalIgnoreCase)).ToArray();
                var stage = new ScaffoldStage(
                    "Complete the backend",
                    BuildCompletionInstruction(gaps),
                    false,
                    "implement and register every missing repository and service",
                    false,
                    ScaffoldStageKind.Domain,
                    null,
                    ScaffoldStageComponent.Backend);

                IReadOnlyList<ScaffoldFileEdit> edits;
                try
                {
                    edits = await _generator.GenerateStageAsync(new ScaffoldStageRequest(
                        "Complete the backend implementation.",
                        stage,
                        relevant,
                        created,
                        null,
                        entitySchema), cancellationToken).ConfigureAwait(false);
                }
                catch (ManagedCreditsExhaustedException)
                {
                    // Out of credits: let this propagate so the caller stops instead of
                    // running further model calls that would all fail.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Scaffold completion generation pass failed; continuing to build.");
                    // A failed generation pass is not fatal: with no edits, the round still tries
                    // deterministic registration and re-analysis.
                    edits = Array.Empty<ScaffoldFileEdit>();
                }

                // Edits with no target path or a target outside the workspace are dropped, as are
                // rewrites of files that RewritesAShippedFile protects for this stage.
                var safeEdits = edits
                    .Where(e => e is not null && !string.IsNullOrWhiteSpace(e.TargetPath) && ScaffoldBuildRepairLoop.IsWithinWorkspace(e.TargetPath))
                    .Where(e => !RewritesAShippedFile(e.TargetPath, stage.Name))
                    .ToArray();
                foreach (var edit in safeEdits)
                {
                    // The content is read before Apply so the report can choose between an edit
                    // diff and a file creation; an empty or missing file is reported as created.
                    var before = _files.Read(workspaceRoot, edit.TargetPath);
                    _files.Apply(workspaceRoot, [edit]);
                    var targetPath = NormalizePath(edit.TargetPath);
                    if (!string.IsNullOrEmpty(before))
                    {
                        await report(ScaffoldProgress.Edit("Editing " + edit.TargetPath, edit.TargetPath, ScaffoldLineDiff.Build(targetPath, before, edit.NewContent))).ConfigureAwait(false);
                    }
                    else
                    {
                        await report(ScaffoldProgress.File("Creating " + edit.TargetPath, edit.TargetPath, CountLines(edit.NewContent), edit.NewContent)).ConfigureAwait(false);
                    }

                    // New files are added to `created` as normalized paths, so later snapshots and
                    // analyses include them without duplicates.
                    if (!created.Contains(targetPath, StringComparer.OrdinalIgnoreCase))
                    {
                        created.Add(targetPath);
                    }
                }

                // Runs after the model edits so that implementations the model just wrote but did
                // not register are wired in without another model call.
                await EnsureRegistrationsDeterministicallyAsync(workspaceRoot, created, report).ConfigureAwait(false);

                snapshots = ReadCreatedFiles(workspaceRoot, created, ".cs");
                gaps = ScaffoldCompletenessGuard.AnalyzeDotNet(snapshots);
                if (!gaps.HasGaps)
                {
                    await report(ScaffoldProgress.Note("Every repository and service now has a working implementation and is registered, so the app can start.")).ConfigureAwait(false);
                    return;
                }

                _logger?.LogInformation(
                    "Scaffold completeness still short after attempt {Attempt}: {Unimplemented} unimplemented, {Unregistered} unregistered.",
                    attempt,
                    gaps.UnimplementedInterfaces.Count,
                    gaps.UnregisteredImplementations.Count);
            }

            // Reached only after every attempt ends with gaps still present.
            await report(ScaffoldProgress.Note(DescribeRemainingGaps(gaps))).ConfigureAwait(false);
        }
        catch (ManagedCreditsExhaustedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Scaffold completeness enforcement failed; continuing to build.");
        }
    }

    /// <summary>
    /// Builds one user-facing sentence from up to three gap categories, naming at most five items
    /// each: seven unimplemented interfaces are counted as 7, but only the first five are listed.
    /// </summary>
    internal static string DescribeRemainingGaps(DotNetCompletenessReport gaps)
    {
        var parts = new List<string>();
        if (gaps.UnimplementedInterfaces.Count > 0)
        {
            parts.Add($"{gaps.UnimplementedInterfaces.Count} interface(s) still have no implementation " +
                      $"({string.Join(", ", gaps.UnimplementedInterfaces.Take(5))})");
        }

        if (gaps.UnregisteredImplementations.Count > 0)
        {
            parts.Add($"{gaps.UnregisteredImplementations.Count} are implemented but not registered " +
                      $"({string.Join(", ", gaps.UnregisteredImplementations.Take(5))})");
        }

        if (gaps.DuplicateTypeNames.Count > 0)
        {
            parts.Add($"{gaps.DuplicateTypeNames.Count} type name(s) are declared more than once " +
                      $"({string.Join(", ", gaps.DuplicateTypeNames.Take(5))})");
        }

        // The categories present are joined with " and ".
        return "I could not finish wiring the backend: " + string.Join(" and ", parts) +
               ". The app will not start until those are in place.";
    }

    // Deterministic: if an implementation of an interface already exists in the project but
    // the registration is missing, add the DI line directly to Program.cs or Startup.cs
    // rather than asking the model to re-emit the whole file.
    private async Task EnsureRegistrationsDeterministicallyAsync(
        string workspaceRoot,
        List<string> created,
        Func<ScaffoldProgress, Task> report)
    {
        // Works from a fresh analysis rather than the caller's gaps, because edits may have
        // changed what is registered.
        var snapshots = ReadCreatedFiles(workspaceRoot, created, ".cs");
        var gaps = ScaffoldCompletenessGuard.AnalyzeDotNet(snapshots);
        if (gaps.UnregisteredImplementations.Count == 0)
        {
            return;
        }

        // Only unregistered interfaces with a known implementation can be fixed here; the others
        // are left for the model.
        var missingImpls = gaps.UnregisteredImplementations
            .Where(iface => gaps.ImplementationsByInterface.ContainsKey(iface))
            .Select(iface => (Interface: iface, Implementation: gaps.ImplementationsByInterface[iface]))
            .ToArray();
        if (missingImpls.Length == 0)
        {
            return;
        }

        // The first Program.cs or Startup.cs in `created` order is used, at any depth; if neither
        // exists, nothing is registered.
        var rootPath = created.FirstOrDefault(p =>
        {
            var fileName = NormalizePath(p).Split('/').Last();
            return fileName.Equals("Program.cs", StringComparison.OrdinalIgnoreCase)
                   || fileName.Equals("Startup.cs", StringComparison.OrdinalIgnoreCase);
        });
        if (rootPath is null)
        {
            return;
        }

        var content = _files.Read(workspaceRoot, rootPath);
        // The guard returns null or the same text when it has nothing to add, and then the file is
        // not written.
        var updated = ScaffoldCompletenessGuard.EnsureRegistrations(content, missingImpls);
        if (updated is null || updated == content)
        {
            return;
        }

        // The note is reported before the edit is applied, and its wording follows the count: one
        // service "was" registered and "it" is registered, while several "were" and "them".
        await report(ScaffoldProgress.Note(
                $"{missingImpls.Length} service{(missingImpls.Length == 1 ? " was" : "s were")} implemented but not registered for dependency injection, " +
                $"so the app would fail to start — registering {(missingImpls.Length == 1 ? "it" : "them")} in {rootPath}."))
            .ConfigureAwait(false);

        var op = ScaffoldLineDiff.Build(NormalizePath(rootPath), content, updated);
        _files.Apply(workspaceRoot, [new ScaffoldFileEdit(rootPath, updated)]);
        await report(ScaffoldProgress.Edit("Editing " + rootPath, rootPath, op)).ConfigureAwait(false);
    }
}
