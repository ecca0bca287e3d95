/*
 * Runs the checks and repairs that follow scaffold generation in a workspace, plus Android
 * platform handling. Most repair steps follow the same sequence. They read the created files, ask
 * a static guard for edits, and re-read each target from disk. Edits whose target is missing or
 * already matches are skipped. Otherwise the step reports a note and a line diff, then writes the
 * file. Failures are logged and swallowed so one broken guard never stops the run. The shared
 * `created` list is the state every step reads; RestoreSnapshot removes entries from it and the
 * navigation repair adds entries, so later steps see those changes.
 */
using System.Text.Json;
using System.Threading;
using GarneTo.Api.Core.Agent.Recovery.Templates;
using GarneTo.Api.Core.Agent.Usage;
using GarneTo.Api.Infrastructure.LLM.Cloud;

namespace GarneTo.Api.Core.Agent.Recovery;

public sealed partial class IncrementalScaffoldRunner
{
    /// <summary>
    /// Captures the current content of the created files that ScopeToHalf selects for the Domain
    /// stage kind, keyed by normalized path. Files whose Read returns null are left out, so
    /// RestoreSnapshot later treats them as introduced and deletes them. The case-insensitive
    /// Distinct before ToDictionary keeps paths that differ only in case from raising a
    /// duplicate-key error.
    /// </summary>
    private Dictionary<string, string> SnapshotHalf(
        string workspaceRoot,
        IReadOnlyCollection<string> created,
        ScaffoldStageComponent component)
    {
        return ScopeToHalf(created, component, ScaffoldStageKind.Domain)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path => (RelativePath: NormalizePath(path), Content: _files.Read(workspaceRoot, path)))
            .Where(item => item.Content is not null)
            .ToDictionary(item => item.RelativePath, item => item.Content!, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hands every created file's content to the reachability guard and returns the orphans it
    /// reports, normalized into a case-insensitive set so membership checks ignore casing and
    /// separator style.
    /// </summary>
    private HashSet<string> FindPrunableOrphanSet(
        string workspaceRoot,
        IReadOnlyCollection<string> created)
    {
        return ScaffoldReachabilityGuard.FindPrunableOrphans(ReadCreatedFiles(workspaceRoot, created))
            .Select(NormalizePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rolls the workspace back to a baseline from SnapshotHalf. Every baseline file is rewritten,
    /// then candidate files absent from the baseline are deleted and dropped from `created`. For
    /// example, with baseline {a.cs} and candidates [a.cs, b.cs], a.cs gets its old content back,
    /// b.cs is deleted, and b.cs leaves `created`. Baseline keys must already be normalized,
    /// because ContainsKey is checked against normalized candidate paths.
    /// </summary>
    private void RestoreSnapshot(
        string workspaceRoot,
        List<string> created,
        IReadOnlyDictionary<string, string> baseline,
        IEnumerable<string> candidateFiles)
    {
        // The baseline is written first and unconditionally, so restored content lands even when
        // no new file needs deleting.
        _files.Apply(workspaceRoot, baseline.Select(pair => new ScaffoldFileEdit(pair.Key, pair.Value)).ToArray());
        var introduced = candidateFiles
            .Select(NormalizePath)
            .Where(path => !baseline.ContainsKey(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // With nothing introduced, Delete is not called and `created` stays as it is.
        if (introduced.Length == 0)
        {
            return;
        }

        _files.Delete(workspaceRoot, introduced);
        // `created` may hold raw paths, so each entry is normalized before comparing it with the
        // normalized deletion list.
        created.RemoveAll(path =>
            introduced.Contains(NormalizePath(path), StringComparer.OrdinalIgnoreCase));
    }

    // Entity/model/context contract files, recognised by extension and path.
    private static bool IsEntityContractFile(string path)
    {
        // Normalizing separators and case lets Windows paths match the folder markers. For
        // example, "Src\Models\User.cs" becomes "src/models/user.cs" and qualifies.
        var lower = path.Replace('\\', '/').ToLowerInvariant();
        // Only C# and TypeScript sources count, so "src/models/readme.md" returns false even
        // though it sits under a models folder.
        if (!lower.EndsWith(".cs") && !lower.EndsWith(".ts"))
        {
            return false;
        }
        // Any single marker is enough. "appdbcontext" matches anywhere in the path, including
        // inside a folder name, and "/data/" takes any source file beneath such a folder.
        return lower.Contains("/models/") ||
               lower.Contains("/entities/") ||
               lower.Contains("/domain/") ||
               lower.EndsWith("domainentity.cs") ||
               lower.EndsWith("dbcontext.cs") ||
               lower.Contains("appdbcontext") ||
               lower.Contains("/data/");
    }

    // A compose healthcheck that calls `curl` is only meaningful in an image that ships
    // curl; without it the service stays unhealthy.
    private async Task SanitizeHealthchecksAsync(
        string workspaceRoot,
        List<string> created,
        Func<ScaffoldProgress, Task> report)
    {
        // Unlike the other guards, every failure here is swallowed without logging.
        try
        {
            // Only the first compose file in `created` is inspected. Without one, no Dockerfile is
            // touched.
            var composePath = created.FirstOrDefault(IsComposeFile);
            if (composePath is null)
            {
                return;
            }

            var composeContent = _files.Read(workspaceRoot, composePath);
            // When the compose file has no curl-based healthcheck, no Dockerfile is touched.
            if (!ScaffoldHealthcheckSanitizer.ComposeUsesCurlHealthcheck(composeContent))
            {
                return;
            }

            // Each created Dockerfile is checked on its own, so several images can receive curl in
            // one pass.
            foreach (var dockerfile in created.Where(IsDockerfile).ToArray())
            {
                var content = _files.Read(workspaceRoot, dockerfile);
                var fixedContent = ScaffoldHealthcheckSanitizer.EnsureCurlInFinalStage(content);
                // A null result or unchanged text means the image needs no change. Both cases skip
                // writing and reporting.
                if (fixedContent is null || fixedContent == content)
                {
                    continue;
                }

                // The explanatory note is sent before the diff and the write, so the user sees the
                // reason ahead of the edit event.
                await report(ScaffoldProgress.Note(
                    $"A compose healthcheck uses curl, but the '{dockerfile}' image doesn't include it — a healthcheck that calls a missing binary would keep the service 'unhealthy' forever, so I'm installing curl in that image.")).ConfigureAwait(false);
                // The diff is built from the content read before Apply overwrites the file.
                var editView = ScaffoldLineDiff.Build(NormalizePath(dockerfile), content, fixedContent);
                _files.Apply(workspaceRoot, [new ScaffoldFileEdit(dockerfile, fixedContent)]);
                await report(ScaffoldProgress.Edit($"Editing {dockerfile}", dockerfile, editView)).ConfigureAwait(false);
            }
        }
        catch
        {
            // The healthcheck only labels the preview; a failed rewrite cannot break the build.
        }
    }

    /// <summary>
    /// Asks the solution guard to drop project references from solution files, based on the created
    /// files' contents. Each proposed edit is reported, diffed and applied separately, and an
    /// informational log records every solution changed.
    /// </summary>
    private async Task EnsureSolutionReferencesExistAsync(
        string workspaceRoot,
        List<string> created,
        Func<ScaffoldProgress, Task> report)
    {
        try
        {
            // One snapshot feeds the guard, so all edits are computed against the same view of the
            // workspace.
            var snapshots = ReadCreatedFiles(workspaceRoot, created);
            var edits = ScaffoldSolutionGuard.RemoveMissingProjectReferences(snapshots);
            foreach (var edit in edits)
            {
                // The disk copy is re-read as the diff base. Edits whose file vanished or already
                // holds the new content are skipped with no note or log.
                var trusted = _files.Read(workspaceRoot, edit.TargetPath);
                if (trusted is null || trusted == edit.NewContent)
                {
                    continue;
                }

                await report(ScaffoldProgress.Note(
                    ScaffoldSolutionGuard.DescribeRemoval(NormalizePath(edit.TargetPath)))).ConfigureAwait(false);
                var editView = ScaffoldLineDiff.Build(NormalizePath(edit.TargetPath), trusted, edit.NewContent);
                _files.Apply(workspaceRoot, [edit]);
                await report(ScaffoldProgress.Edit(
                    $"Editing {edit.TargetPath}", edit.TargetPath, editView)).ConfigureAwait(false);
                _logger?.LogInformation(
                    "Scaffold solution pruned to buildable projects. solution={Solution}",
                    NormalizePath(edit.TargetPath));
            }
        }
        catch (Exception ex)
        {
            // Edits already applied before an exception stay in place; the remaining ones are
            // abandoned.
            _logger?.LogWarning(ex, "Scaffold solution guard failed; continuing.");
        }
    }

    // A generated backend that registers a database provider must register one its own appsettings
    // holds a connection string for; otherwise the API cannot start at all. This moves the project
    // onto a provider that runs without credentials.
    private async Task EnsureDatabaseRunnableAsync(
        string workspaceRoot,
        List<string> created,
        Func<ScaffoldProgress, Task> report)
    {
        try
        {
            var snapshots = ReadCreatedFiles(workspaceRoot, created);
            // An empty edit list ends the step before any file is read again.
            var edits = ScaffoldDatabaseProviderGuard.EnsureRunnableWithoutCredentials(snapshots);
            if (edits.Count == 0)
            {
                return;
            }

            // Holds the normalized path of the last appsettings.json that was actually rewritten.
            // Only its presence triggers the summary note and log.
            string? settings = null;
            foreach (var edit in edits)
            {
                var trusted = _files.Read(workspaceRoot, edit.TargetPath);
                // Skipped edits neither write nor report, and they cannot set `settings`.
                if (trusted is null || trusted == edit.NewContent)
                {
                    continue;
                }

                var editView = ScaffoldLineDiff.Build(NormalizePath(edit.TargetPath), trusted, edit.NewContent);
                _files.Apply(workspaceRoot, [edit]);
                await report(ScaffoldProgress.Edit(
                    $"Editing {edit.TargetPath}", edit.TargetPath, editView)).ConfigureAwait(false);
                // Only a file named exactly appsettings.json counts. For example, an edit to
                // "Api/appsettings.Development.json" is applied but does not trigger the note.
                if (edit.TargetPath.EndsWith("appsettings.json", StringComparison.OrdinalIgnoreCase))
                {
                    settings = NormalizePath(edit.TargetPath);
                }
            }

            // If the only applied edits were to other files, the Edit events are reported but no
            // explanatory note follows.
            if (settings is not null)
            {
                await report(ScaffoldProgress.Note(
                    ScaffoldDatabaseProviderGuard.DescribeSwitch(settings))).ConfigureAwait(false);
                // The logged edit count is the number the guard proposed, including any skipped
                // because the file was missing or unchanged.
                _logger?.LogInformation(
                    "Scaffold database made runnable without credentials. settings={Settings} edits={Edits}",
                    settings, edits.Count);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Scaffold database provider guard failed; continuing.");
        }
    }

    // A listening address fixed in code makes the API ignore the port it is started on;
    // the pinned address is removed so the API listens where it is told.
    private async Task UnpinListeningAddressAsync(
        string workspaceRoot,
        List<string> created,
        Func<ScaffoldProgress, Task> report)
    {
        try
        {
            // Only .cs files are handed to the guard, so a listening address pinned in a settings
            // or launch file is out of scope here.
            foreach (var edit in ScaffoldCompletenessGuard.UnpinListeningAddress(
                ReadCreatedFiles(workspaceRoot, created, ".cs")))
            {
                // Read straight from disk, this copy is the diff base; a missing or
                // already-matching file is skipped.
                var before = _files.Read(workspaceRoot, edit.TargetPath);
                if (before is null || before == edit.NewContent)
                {
                    continue;
                }
                await report(ScaffoldProgress.Note(
                    $"'{edit.TargetPath}' fixed the API's address in code, so it would ignore the port it is started on - removing it so the API listens where it is told.")).ConfigureAwait(false);
                var editView = ScaffoldLineDiff.Build(NormalizePath(edit.TargetPath), before, edit.NewContent);
                _files.Apply(workspaceRoot, [edit]);
                await report(ScaffoldProgress.Edit($"Editing {edit.TargetPath}", edit.TargetPath, editView)).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Scaffold listening-address unpin failed; continuing.");
        }
    }

    // Startup schema creation through Migrate() in a project without migration files crashes on
    // startup; EnsureCreated() builds the schema from the model instead.
    private async Task SanitizeSchemaCreationAsync(
        string workspaceRoot,
        List<string> created,
        Func<ScaffoldProgress, Task> report)
    {
        try
        {
            // The guard sees only C# files, so migration detection rests on the .cs files among
            // the created files.
            var csFiles = ReadCreatedFiles(workspaceRoot, created, ".cs");
            var edits = ScaffoldCompletenessGuard.SanitizeSchemaCreation(csFiles);
            foreach (var edit in edits)
            {
                // The same skip rule applies: a null or identical disk copy produces no note, diff
                // or write.
                var before = _files.Read(workspaceRoot, edit.TargetPath);
                if (before is null || before == edit.NewContent)
                {
                    continue;
                }
                await report(ScaffoldProgress.Note(
                    $"'{edit.TargetPath}' creates the database with Migrate(), but this project has no migration files, so it would crash on startup — switching it to EnsureCreated(), which builds the schema from the model on first run.")).ConfigureAwait(false);
                var editView = ScaffoldLineDiff.Build(NormalizePath(edit.TargetPath), before, edit.NewContent);
                _files.Apply(workspaceRoot, [edit]);
                await report(ScaffoldProgress.Edit($"Editing {edit.TargetPath}", edit.TargetPath, editView)).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Scaffold schema-creation sanitize failed; continuing.");
        }
    }

    // A stylesheet that nothing imports leaves the page unstyled while the build stays green.
    // Only the missing stylesheet import is added; existing code is not rewritten.
    private async Task WireOrphanStylesheetsAsync(
        string workspaceRoot,
        List<string> created,
        Func<ScaffoldProgress, Task> report)
    {
        try
        {
            // All created files are passed, not just stylesheets, since the import is added to a
            // file that uses the stylesheet.
            var snapshots = ReadCreatedFiles(workspaceRoot, created);
            var edits = ScaffoldStylesheetWiringGuard.EnsureStylesheetsImported(snapshots);
            foreach (var edit in edits)
            {
                // The disk copy is the diff base, and the edit is dropped if the file is missing
                // or already contains the import.
                var trusted = _files.Read(workspaceRoot, edit.TargetPath);
                if (trusted is null || trusted == edit.NewContent)
                {
                    continue;
                }

                await report(ScaffoldProgress.Note(
                    $"A stylesheet was generated but never imported, so the app would render unstyled — adding the missing import to '{edit.TargetPath}' so the styles actually load.")).ConfigureAwait(false);
                var editView = ScaffoldLineDiff.Build(NormalizePath(edit.TargetPath), trusted, edit.NewContent);
                _files.Apply(workspaceRoot, [edit]);
                await report(ScaffoldProgress.Edit(
                    $"Editing {edit.TargetPath}", edit.TargetPath, editView)).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Scaffold stylesheet-wiring backstop failed; continuing.");
        }
    }

    /// <summary>
    /// The scaffold's own screens must be reachable: a page with no link to it is dead weight.
    /// When the guard finds screens nothing links to, one fixer call builds the navigation from
    /// the page registry, writing only to the files the guard names.
    /// </summary>
    private async Task EnsurePagesAreReachableAsync(
        string workspaceRoot,
        List<string> created,
        Func<ScaffoldProgress, Task> report,
        CancellationToken cancellationToken)
    {
        // Without a fixer the step does nothing, not even the navigation inspection.
        if (_runFixer is null)
        {
            return;
        }

        var snapshots = ReadCreatedFiles(workspaceRoot, created);

        ScaffoldNavigationGuard.NavigationReport navigation;
        // A failed inspection ends the step with a warning; no exception leaves this method from
        // here.
        try
        {
            navigation = ScaffoldNavigationGuard.Inspect(snapshots);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Navigation check failed; continuing without it.");
            return;
        }

        if (!navigation.PagesAreUnreachable)
        {
            return;
        }

        _logger?.LogWarning("Generated pages are unreachable. {Detail}", navigation.Describe());
        // Subjects are the normalized paths that are the only files sent to the fixer and the only
        // ones it may write.
        var subjects = ScaffoldNavigationGuard.NavigationSubjects(snapshots, navigation, 12);
        // When at most one subject is found, the step stops after the warning log, with no note
        // and no fixer call.
        if (subjects.Count <= 1)
        {
            return;
        }

        await report(ScaffoldProgress.Note(
            "The pages this build generated are registered but nothing links to them, so none of them " +
            "can be reached by clicking — wiring the app's navigation to them now.")).ConfigureAwait(false);

        // This single failed finding carries the guard's description plus the instructions that
        // tell the fixer to build links from the registry's `domainPages`.
        var finding = new ScaffoldCheckResult(
            "the app's pages are reachable",
            ScaffoldCheckStatus.Failed,
            "coherence",
            new[]
            {
                navigation.Describe(),
                $"The registry {navigation.RegistryPath} exposes the generated screens as `domainPages`, an array of " +
                "{ route, label, Component }.",
                "Build the app's navigation FROM that array: render one router link per entry, " +
                "<NavLink to={`/${route}`}>{label}</NavLink>, replacing any hard-coded list of labels and any " +
                "element that is not a link (a plain <button> navigates nowhere).",
                "Keep the existing visual design exactly as it is — change only what the links are built from.",
            });

        ScaffoldFixResult fix;
        try
        {
            // Only snapshots whose normalized path appears in `subjects` are passed to the fixer
            // as context.
            fix = await _runFixer.ProposeFixAsync(
                new ScaffoldFixRequest(workspaceRoot, new[] { finding }, snapshots.Where(
                    file => subjects.Contains(
                        NormalizePath(file.RelativePath), StringComparer.OrdinalIgnoreCase))
                    .ToArray()), cancellationToken).ConfigureAwait(false);
        }
        catch (ManagedCreditsExhaustedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Navigation fixer threw; leaving the shell as it is.");
            return;
        }

        // Only the subjects are writable.
        var safeEdits = (fix.Edits ?? Array.Empty<ScaffoldFileEdit>())
            .Where(edit => edit is not null &&
                           !string.IsNullOrWhiteSpace(edit.TargetPath) &&
                           !string.IsNullOrEmpty(edit.NewContent) &&
                           ScaffoldBuildRepairLoop.IsWithinWorkspace(edit.TargetPath))
            .Where(edit => subjects.Contains(NormalizePath(edit.TargetPath), StringComparer.OrdinalIgnoreCase))
            .ToArray();
        // Edits that are null, have a blank path, have empty content, fall outside the workspace
        // or target a non-subject have already been dropped. If none remain, nothing is reported
        // or written.
        if (safeEdits.Length == 0)
        {
            return;
        }

        // Diffs are built from the current disk content before Apply, so each one shows the
        // fixer's change against what is there now.
        var changedFiles = safeEdits.Select(edit =>
            ScaffoldLineDiff.Build(
                NormalizePath(edit.TargetPath),
                _files.Read(workspaceRoot, edit.TargetPath),
                edit.NewContent)).ToList();

        // The label pluralizes from the diff count: one edit gives "1 file changed", two give "2
        // files changed". A blank fixer explanation is replaced by a fixed sentence.
        await report(ScaffoldProgress.Repair(
            $"Wiring the navigation — {changedFiles.Count} file{(changedFiles.Count == 1 ? string.Empty : "s")} changed",
            string.IsNullOrWhiteSpace(fix.Explanation)
                ? "The generated screens are registered but the navigation was not built from them."
                : fix.Explanation.Trim(),
            changedFiles,
            navigation.Describe(),
            "Re-building the front end to confirm the change compiles.",
            "frontend")).ConfigureAwait(false);

        // Paths written by Apply are added to `created` in normalized form if not already present,
        // ignoring case, so later steps reading created files include them.
        foreach (var path in _files.Apply(workspaceRoot, safeEdits))
        {
            if (!created.Contains(NormalizePath(path), StringComparer.OrdinalIgnoreCase))
            {
                created.Add(NormalizePath(path));
            }
        }
    }

    /// <summary>
    /// Only the file name is compared, so a file named like the design system counts as shipped in
    /// any folder.
    /// </summary>
    internal static bool IsShippedDesignSystem(string targetPath)
    {
        return string.Equals(
            Path.GetFileName(NormalizePath(targetPath)),
            ScaffoldDesignSystemFileName,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Android files are protected only when the capacitor-android module was applied. A path
    /// matches a shipped entry exactly or as a suffix after a slash; for example, "a/b.xml" matches
    /// "web/a/b.xml" but not "web/xa/b.xml".
    /// </summary>
    internal static bool IsShippedAndroidFile(string targetPath, IReadOnlyCollection<string>? appliedModules)
    {
        if (appliedModules is null ||
            !appliedModules.Contains("capacitor-android", StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        var normalized = NormalizePath(targetPath);
        return ShippedAndroidFiles.Any(shipped =>
            string.Equals(normalized, shipped, StringComparison.OrdinalIgnoreCase) ||
            normalized.EndsWith("/" + shipped, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns true, after logging the stage and path, when the target is the design system file or
    /// a protected Android file. It returns false for everything else without logging.
    /// </summary>
    private bool RewritesAShippedFile(
        string targetPath,
        string stageName,
        IReadOnlyCollection<string>? appliedModules = null)
    {
        if (!IsShippedDesignSystem(targetPath) && !IsShippedAndroidFile(targetPath, appliedModules))
        {
            return false;
        }

        _logger?.LogInformation(
            "Stage '{Stage}' tried to rewrite a shipped file ({Path}); keeping the shipped one.",
            stageName, targetPath);
        return true;
    }

    /// <summary>
    /// The module is chosen only for the exact lowercase platform "android" with the vite port
    /// adapter. "Android" fails the ordinal check, and "ios" or any other value returns null.
    /// </summary>
    internal static string? ResolvePlatformModule(string? platform, ScaffoldTemplateManifest manifest)
    {
        if (!string.Equals(platform, "android", StringComparison.Ordinal) ||
            !string.Equals(manifest.PortAdapter, "vite", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return "capacitor-android";
    }

    /// <summary>
    /// Sends at most one message. A chosen module produces a decision. An android request without a
    /// module, or an ios request, produces a note explaining the web-app fallback. Any other
    /// platform produces nothing.
    /// </summary>
    private static async Task ReportPlatformDecisionAsync(
        string? platform,
        string? platformModule,
        Func<ScaffoldProgress, Task> report)
    {
        if (platformModule is not null)
        {
            await report(ScaffoldProgress.Decision(
                "Which platform this app runs on",
                "an Android app, packaged from the web build with Capacitor",
                "you asked for an app on your phone — it runs in the preview here, and `npm run android:sync` produces the Android project that installs on the device")).ConfigureAwait(false);
            return;
        }

        if (string.Equals(platform, "android", StringComparison.Ordinal))
        {
            await report(ScaffoldProgress.Note(
                "You asked for an Android app, but the starter chosen for this app can't be packaged for Android, so this builds as a web app. " +
                "It will run in a browser, including on a phone, but it will not install as an Android app or send phone notifications.")).ConfigureAwait(false);
            return;
        }

        if (string.Equals(platform, "ios", StringComparison.Ordinal))
        {
            await report(ScaffoldProgress.Note(
                "iPhone and iPad apps aren't supported yet, so this builds as a web app. " +
                "It will run in the browser on an iPhone, but it will not install from the App Store or send phone notifications.")).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Packages the app only when capacitor-android was applied and every final build check passed.
    /// The sync step always runs; the APK step runs only if an Android SDK is found. Every outcome
    /// ends in a note that tells the user where the output is or how to retry.
    /// </summary>
    private async Task PackageForAndroidAsync(
        string workspaceRoot,
        ScaffoldTemplateApplyResult? appliedTemplate,
        ScaffoldRepairReport finalBuild,
        Func<ScaffoldProgress, Task> report,
        CancellationToken cancellationToken)
    {
        if (appliedTemplate is null ||
            !appliedTemplate.AppliedModules.Any(module =>
                string.Equals(module.Id, "capacitor-android", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Packaging needs a passing web build, so a failing verification produces a note and skips
        // both steps.
        if (!finalBuild.Verification.AllPassed)
        {
            await report(ScaffoldProgress.Note(
                "I didn't create the Android project, because the web build it packages isn't passing yet. Once it builds, `npm run android:sync` creates it.")).ConfigureAwait(false);
            return;
        }

        // The app directory is made relative to the full workspace root. An app at the root gives
        // ".", which is cleared so the folder becomes "android"; an app in "/w/client" under root
        // "/w" gives "client/android".
        var appDirectory = Path.GetRelativePath(Path.GetFullPath(workspaceRoot), appliedTemplate.AppDirectory);
        if (appDirectory == ".")
        {
            appDirectory = string.Empty;
        }

        // Backslashes become slashes so the folder shown to the user uses forward slashes on every
        // OS.
        var androidFolder = string.IsNullOrEmpty(appDirectory)
            ? "android"
            : appDirectory.Replace('\\', '/') + "/android";

        try
        {
            await report(ScaffoldProgress.Build(
                "Packaging the app for Android — creating the Android project around the web build.")).ConfigureAwait(false);
            // RunAndroidStepAsync yields null on success or failure text that is placed into the
            // user's note.
            var syncFailure = await RunAndroidStepAsync(
                workspaceRoot,
                new BuildCheck(
                    "Android project",
                    "node",
                    "scripts/capacitor-android.mjs",
                    appDirectory,
                    false,
                    false,
                    ScaffoldCheckComponent.Frontend,
                    AndroidSyncTimeout,
                    false,
                    null,
                    RunPhase.Build,
                    false,
                    null,
                    null),
                cancellationToken).ConfigureAwait(false);
            // A failed sync stops here, so the APK build is never attempted without the Android
            // project.
            if (syncFailure is not null)
            {
                await report(ScaffoldProgress.Note(
                    $"The app works here, but I couldn't create its Android project: {syncFailure} You can retry with `npm run android:sync`.")).ConfigureAwait(false);
                return;
            }

            // The environment lookup and directory check are passed in as delegates. A null result
            // means no SDK, and the note then points the user to Android Studio.
            var sdkPath = FindAndroidSdk(Environment.GetEnvironmentVariable, Directory.Exists);
            if (sdkPath is null)
            {
                await report(ScaffoldProgress.Note(
                    $"The Android project is ready in `{androidFolder}/`. To put the app on a phone you need Android Studio (it installs the Android SDK), " +
                    "then run `npm run android:apk` to build the installable APK, or `npm run android:open` to run it on a connected phone or emulator.")).ConfigureAwait(false);
                return;
            }

            await report(ScaffoldProgress.Build(
                "The Android SDK is installed here, so I'm building the installable APK too — the first build downloads Gradle and can take several minutes.")).ConfigureAwait(false);
            // The APK step reuses the same script with `--apk` and a separate timeout. Its failure
            // does not end the method; the final note reports it instead.
            var apkFailure = await RunAndroidStepAsync(
                workspaceRoot,
                new BuildCheck(
                    "Android APK",
                    "node",
                    "scripts/capacitor-android.mjs --apk",
                    appDirectory,
                    false,
                    false,
                    ScaffoldCheckComponent.Frontend,
                    AndroidApkTimeout,
                    false,
                    null,
                    RunPhase.Build,
                    false,
                    null,
                    null),
                cancellationToken).ConfigureAwait(false);

            // One note covers both outcomes. Success names the debug APK path under the Android
            // folder; failure reports that the project exists but the APK did not finish, along
            // with the failure text.
            await report(ScaffoldProgress.Note(apkFailure is null
                ? $"The Android app is built: `{androidFolder}/app/build/outputs/apk/debug/app-debug.apk`. " +
                  "Copy it to your phone and open it to install, or run `npm run android:open` to launch it from Android Studio."
                : $"The Android project is ready in `{androidFolder}/`, but the APK build didn't finish: {apkFailure} " +
                  "Opening it once in Android Studio (`npm run android:open`) usually installs whatever is missing; then run `npm run android:apk`.")).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the run can stop. Any other error is logged and reported
            // as a retryable note.
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Android packaging failed unexpectedly.");
            await report(ScaffoldProgress.Note(
                "The app works here, but packaging it for Android failed unexpectedly. You can retry with `npm run android:sync`.")).ConfigureAwait(false);
        }
    }
}
