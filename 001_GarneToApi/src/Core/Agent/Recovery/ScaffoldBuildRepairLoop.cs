using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Patching.Planning;
using GarneTo.Api.Core.Agent.TestGeneration;
using GarneTo.Api.Infrastructure.LLM.Cloud;

namespace GarneTo.Api.Core.Agent.Recovery;

// The backend can create files and run middle checks, but a failed build used to
// stop there: errors were captured, shown to the model, and never acted on. This
// closes that loop — run the real build, hand the actual compiler output back to
// the model, let it change only what the compiler accused, then rebuild. It
// keeps going until the verdict is green, the model can make no more progress,
// or the attempt budget runs out.
//
// It deliberately reuses the agent's existing file-write adapter for every
// repair edit, so a fix could never touch a path the agent was not already
// entitled to write.
public sealed partial class ScaffoldBuildRepairLoop
{
    // The per-attempt cost is one cheap targeted re-check (see ReverifyImpactedAsync),
    // so spending more attempts is the difference between guessing and knowing.
    private const int HardRepairAttemptLimit = 6;

    // A passing project-level check is only filtered by extension, so it can
    // contradict a later isolated parse failure. The loop may rename a specific
    // file to fix that contradiction, but this small cap guarantees termination.
    private const int MaxExtensionRenameRounds = 4;

    // Fixed per-request budget, not scaled. A live run showed first-attempt
    // prompts of ~30k chars still produced recoverable compiler errors, so this
    // stays meaningful across attempts only as an absolute payload cap.
    private const int MaxFilesToShowFixer = 160;
    private const int MaxCharsPerFile = 6000;
    private const int MaxTotalCharsToShowFixer = 600_000;

    // A file path immediately followed by a line position, the way compilers and
    // bundlers print it in diagnostics: `src/app.ts(12,` or `Program.cs:12`.
    private static readonly Regex DiagnosticPathRegex = new(
        @"([A-Za-z0-9_./\\-]+\.[A-Za-z0-9]+)(?=[(:]\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // TypeScript only *parses* JSX inside .tsx/.jsx; inside plain .ts JSX is a syntax
    // error. A .ts file carrying
    // these is unparseable no matter which imports it uses, and the model will not find
    // that out by reading it. Renaming it is the entire fix: imports are extensionless,
    // so nothing that references it changes.
    private static readonly HashSet<string> JsxInPlainTypeScriptCodes = new(StringComparer.Ordinal)
    {
        "TS1005", // '>' expected
        "TS1109", // Expression expected
        "TS1128", // Declaration or statement expected
        "TS1136", // Property assignment expected (this is what the screen's JSX reported)
        "TS1161", // Unterminated regular expression literal
        "TS1381", // Unexpected token, did you mean `{'}'}`?
        "TS1382", // Unexpected token, did you mean `{'>'}`?
        "TS2657", // JSX expression must have one parent element
        "TS17008", // JSX element 'x' has no corresponding closing tag
    };

    private static readonly Regex TypeScriptDiagnosticRegex = new(
        @"^[ \t]*(?<path>[^(\s][^(\r\n]*?)\((?<line>\d+),\d+\)[ \t]*:[ \t]*error[ \t]+(?<code>TS\d+)",
        RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // If a repair swaps a real, substantial implementation for the compile-time
    // placeholder the scaffold seeds (both say the workspace "is being built";
    // see NextScaffoldTemplate.BuildingPage), the build goes green while the app
    // is gone. The verdict is green either way, so the regression must be caught
    // here, where the file's earlier content is still in hand. The text covers
    // both placeholders: the page's "…app is being built"/"(sd-boot)" markers
    // and the layout's inline boot stylesheet's ".sd-boot" and
    // "… app is being built" markers (the latter can run longer, e.g. a preview
    // variant names it as a preview-only interlude).
    private static readonly string[] BootPlaceholderMarkers = ["sd-boot", "app is being built"];

    // `declare module "nodemailer" { ... }` is an ambient module declaration:
    // it shadows the package's REAL, installed types (the published .d.ts files in
    // node_modules) with whatever its author wrote. The named file IS the tell, and
    // it is worth saying why the obvious argument against rejecting it fails.
    //
    //   Nothing is lost, because the declarations go on existing. They are a package's own
    //   types, and the scaffold already lists that package as a dependency, so the install
    //   step still runs `npm install` and the rejection leaves the manifest alone. Once the
    //   dependency is actually installed, the REAL types live in `node_modules` and resolve
    //   by convention: no import change, no manifest edit, no "add the dependency" follow-up
    //   that nobody remembers.
    //
    //   And while it is shut, the build says exactly what is wrong: "Cannot find module"
    //   naming LOCAL source, for a dependency already in the manifest.
    //
    // A genuinely missing dependency is untouched by this: with the dependency declared
    // but not installed, only 'npm install' addresses it.
    private static readonly Regex DeclaredModule = new(
        @"declare\s+module\s+['""]([^'""]+)['""]", RegexOptions.Compiled);

    // TypeScript's checker raises TS2307 when a specifier resolves to nothing; the
    // bundler's own diagnostics (Next's "Module not found", Vite's "Failed to resolve
    // import") are the same fact from the other frontend build checks. Either way the
    // diagnostic names the module itself, which is the whole point: the name is taken
    // from the diagnostic, never guessed from the import spelling.
    private static readonly Regex MissingModuleRegex = new(
        @"(?:Failed to resolve import|Cannot find module|Can't resolve|Could not resolve)\s*[""']([^""']+)[""']",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Node.js's built-in modules, which the registry happens to accept as package
    // names and may not shadow with a stub of the same name. Checked case-insensitively,
    // as the specifier may differ from the manifest entry by case alone.
    private static readonly HashSet<string> NodeBuiltins = new(StringComparer.OrdinalIgnoreCase)
    {
        "assert", "buffer", "child_process", "cluster", "crypto", "dns", "events", "fs",
        "http", "http2", "https", "net", "os", "path", "process", "querystring",
        "readline", "stream", "string_decoder", "timers", "tls", "tty", "url",
        "util", "v8", "vm", "zlib",
    };

    private readonly ScaffoldBuildVerifier _verifier;

    private readonly IScaffoldBuildFixer _fixer;

    private readonly IScaffoldFileGateway _files;

    private readonly ILogger<ScaffoldBuildRepairLoop>? _logger;

    internal const double RepairContentLossRatio = 0.20;

    internal const int RepairContentLossMinimumFileLines = 20;

    internal const double RepairContentRetentionFloor = 0.50;

    public ScaffoldBuildRepairLoop(
        ScaffoldBuildVerifier verifier,
        IScaffoldBuildFixer fixer,
        IScaffoldFileGateway files,
        ILogger<ScaffoldBuildRepairLoop>? logger = null)
    {
        _verifier = verifier;
        _fixer = fixer;
        _files = files;
        _logger = logger;
    }

    /// <summary>
    /// The verifier this loop runs, exposed so a caller that owns checker verdicts (a
    /// live scaffold build verifier that runbook control is migrating off of) can
    /// decline a duplicated run by checking that it holds this same instance rather
    /// than inferring a call-path invariant it cannot see.
    /// </summary>
    internal ScaffoldBuildVerifier Verifier => _verifier;

    /// <summary>
    /// Builds <paramref name="workspaceRoot"/>, and while the build is red, hands the
    /// reported errors to the fixer and applies what it proposes, up to
    /// <paramref name="maxRepairAttempts"/> times. Returns the final verdict together
    /// with what was changed and how many attempts it took — an honest account to
    /// surface in the run artifact, not a claim that the build is green when it is not.
    ///
    /// <para><paramref name="onProgress"/> is invoked as the loop works: before a
    /// repair pass it carries a <see cref="ScaffoldProgressKind.Situation"/> naming
    /// why a fix is about to be applied, and <em>after</em> it carries the files that
    /// repair changed and what about the build, so a live watcher sees the loop as it
    /// runs rather than a single summary at the very end.</para>
    /// </summary>
    public async Task<ScaffoldRepairReport> VerifyAndRepairAsync(
        string workspaceRoot,
        IReadOnlyList<string> changedFiles,
        int maxRepairAttempts,
        CancellationToken cancellationToken = default,
        Func<ScaffoldProgress, Task>? onProgress = null,
        string? removedSymbol = null,
        IReadOnlyList<string>? priorityFiles = null,
        // Fires once after the repair loop's own `EnsureDependenciesInstalledAsync` actually
        // installs a project's `node_modules` from a package.json it just created, so the
        // build reads it can see exactly what was installed. The orchestration layer uses
        // this hook to record trusted ownership in the same dependency state file it reads
        // the frontend's declared packages from, so it trusts only a real install.
        Func<Task>? onDependenciesInstalled = null,
        // The Repair page already verified the build checker ladder and passes the
        // shared stage. A standalone repair keeps the complete scaffold ladder.
        ScaffoldVerificationStage? stage = null,
        // A known Runbook repair = exactly the reported files + one package.json, enforced
        // post-fixer (the fixer is not a reliable instruction-follower). null = legacy.
        IReadOnlyCollection<string>? repairableFiles = null)
    {
        // Take ownership first. Deterministic, so it does not count as a repair
        // attempt, and the verifier then runs against the honest state: absent where
        // it was absent, derived where it was present.
        //
        // Skipped under a known repairable set.
        if (repairableFiles == null)
        {
            await RemoveShimsOfInstalledPackagesAsync(workspaceRoot, changedFiles, onProgress)
                .ConfigureAwait(false);
        }

        // Streamed as the build runs, so the screen shows the component being attempted
        // rather than going quiet until everything has failed.
        var onCheck = onProgress is null && onDependenciesInstalled is null
            ? (Func<BuildCheck, BuildCommandOutcome, Task>?)null
            : async (BuildCheck check, BuildCommandOutcome outcome) =>
            {
                if (onProgress is not null)
                {
                    await onProgress(ScaffoldProgress.BuildStatus(
                            DescribeCheckFinished(check, outcome.ExitCode == 0),
                            CombineOutput(outcome.Stdout, outcome.Stderr),
                            outcome.ExitCode == 0,
                            ComponentName(check.Component)))
                        .ConfigureAwait(false);
                }

                // Fired once per real, successful install check, so the caller learns about
                // installs that happen during repair as well as during the first verify.
                if (onDependenciesInstalled is not null
                    && check.InstallsDependencies
                    && outcome.ExitCode == 0)
                {
                    await onDependenciesInstalled().ConfigureAwait(false);
                }
            };

        // Names a component the moment a (potentially slow) install or build starts, rather
        // than only after it returns, so the screen is never silent for a minute at a time.
        Func<BuildCheck, Task>? onCheckStarting = onProgress is null
            ? null
            : check => onProgress(
                ScaffoldProgress.BuildStatus(
                    DescribeCheckStarting(check),
                    terminalOutput: null,
                    passed: null,
                    ComponentName(check.Component)));

        // Paths are normalized before they are tracked, so "\src\a.ts" and "src/a.ts" are one
        // entry. A path that normalizes to empty is dropped.
        var tracked = new HashSet<string>(
            changedFiles.Select(Normalize).Where(p => p.Length > 0),
            StringComparer.OrdinalIgnoreCase);

        var report = await _verifier.VerifyAsync(
            workspaceRoot,
            tracked,
            cancellationToken,
            onCheck,
            onCheckStarting,
            stage).ConfigureAwait(false);

        _logger?.LogInformation(
            "Scaffold build verify completed. workspaceRoot={Workspace} checks={Checks} failed={Failed} trackedFiles={Tracked}",
            workspaceRoot, report.Checks?.Count ?? 0, report.AnyFailed, tracked.Count);

        if (report.AnyFailed)
        {
            _logger?.LogInformation(
                "Scaffold build verify failed before repair.\n{Summary}",
                report.Summarize());
        }

        var attempts = 0;
        // Accumulates every file any repair attempt changed, rather than only the most recent
        // one, so the final report lists everything repair touched.
        var fixedFiles = new List<string>();
        var repairImpact = new List<ScaffoldChangedFile>();

        // A file the gate rejected stays rejected, but that is stated to the fixer rather
        // than learned by watching its own rename vanish twice over (the written run asked
        // ten times before it gave up). This carries across attempts so different paths are
        // not retried unchanged.
        var priorAttemptFeedback = new List<string>();

        // Dependency additions get their own family of rounds, counted separately from
        // repair attempts: a component importing four libraries can need all of them
        // installed at once, and forcing one per round strands later imports on "not
        // installed". A backstop (rather than zero) still guards against a degenerate
        // project that never settles on a package.json to record them in at all.
        var cap = Math.Clamp(maxRepairAttempts, 0, HardRepairAttemptLimit);
        HashSet<string> addedDependencies = new(StringComparer.OrdinalIgnoreCase);
        const int MaxDependencyRounds = 8;
        var dependencyRounds = 0;
        HashSet<string> renameAttempted = new(StringComparer.OrdinalIgnoreCase);
        var renameRounds = 0;

        while (report.AnyFailed && attempts < cap)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A known build failure needs more than the compiler: the modules it names may not be
            // in the manifest at all. Resolve against the specific working directory that
            // reported them (a frontend can flag `next` while a Runbook backend could still run).
            if (dependencyRounds < MaxDependencyRounds)
            {
                var addedNow = await TryAddMissingDependenciesAsync(workspaceRoot, report, tracked, addedDependencies, onProgress).ConfigureAwait(false);
                if (addedNow.Count > 0)
                {
                    dependencyRounds++;
                    foreach (var file in addedNow)
                    {
                        tracked.Add(file);
                        fixedFiles.Add(file);
                    }

                    report = await ReverifyImpactedAsync(workspaceRoot, tracked, addedNow, report, cancellationToken, onCheck, onCheckStarting, stage).ConfigureAwait(false);
                    // A dependency round does not increment attempts. It is bounded instead by
                    // MaxDependencyRounds, and by alreadyAdded, which refuses to add the same
                    // manifest/name pair twice.
                    continue;
                }
            }

            // A .ts file containing JSX fails with parser errors no content edit can fix.
            // Identify the exact project-relative path from diagnostics, rename the
            // file, and require the failing parser diagnostics to disappear before keeping it.
            if (renameRounds < MaxExtensionRenameRounds)
            {
                // Each failed check's working directory is looked up by label in a fresh plan of
                // the tracked files. Diagnostic paths are relative to that directory, not to the
                // workspace. An unmatched label falls back to the workspace root.
                var renameTargets = FindParseBrokenTypeScriptFiles(
                        report.Checks.Where(c => c.Status == ScaffoldCheckStatus.Failed).ToArray(),
                        check => ScaffoldBuildPlanner.Plan(tracked)
                            .FirstOrDefault(planned => string.Equals(planned.Label, check.Label, StringComparison.Ordinal))
                            ?.RelativeWorkingDirectory ?? string.Empty)
                    .Where(path => !renameAttempted.Contains(path))
                    .ToArray();
                var renames = new List<(string From, string To, string Content)>();
                foreach (var path in renameTargets)
                {
                    // The path is recorded as attempted before its content is read, so a file that
                    // reads empty or missing is not selected again in a later round.
                    renameAttempted.Add(path);
                    var content = _files.Read(workspaceRoot, path);
                    if (!string.IsNullOrEmpty(content))
                    {
                        // Appending "x" turns "foo.ts" into "foo.tsx". Only paths ending in ".ts"
                        // (and not ".d.ts") reach this point, so the result is always a .tsx name.
                        renames.Add((path, path + "x", content));
                    }
                }

                if (renames.Count > 0)
                {
                    // This counts the round even if every rename is reverted below, which keeps
                    // the rename branch bounded by MaxExtensionRenameRounds.
                    renameRounds++;
                    var beforeRename = report;
                    foreach (var rename in renames)
                    {
                        _files.Apply(workspaceRoot, [new ScaffoldFileEdit(rename.To, rename.Content)]);
                        _files.Delete(workspaceRoot, [rename.From]);
                        tracked.Remove(Normalize(rename.From));
                        tracked.Add(Normalize(rename.To));
                    }

                    _logger?.LogInformation(
                        "Scaffold build repair renamed {Count} unparseable .ts file(s) to .tsx. files=[{Files}]",
                        renames.Count,
                        string.Join(", ", renames.Select(r => r.From)));

                    var afterRename = await ReverifyImpactedAsync(workspaceRoot, tracked, renames.Select(r => r.To).ToArray(), report, cancellationToken, onCheck, onCheckStarting, stage).ConfigureAwait(false);
                    // Confirm each selected path individually instead of treating the
                    // whole set as one mutually exclusive fix: each rename is an
                    // independent parse-vs-file-extension judgement, and grouping them
                    // lets a small layout JSX file's successful rename veto a large
                    // unrelated page file's, which is what this used to do.
                    var stillBroken = FindParseBrokenTypeScriptFiles(
                            afterRename.Checks.Where(c => c.Status == ScaffoldCheckStatus.Failed).ToArray(),
                            check => ScaffoldBuildPlanner.Plan(tracked)
                                .FirstOrDefault(planned => string.Equals(planned.Label, check.Label, StringComparison.Ordinal))
                                ?.RelativeWorkingDirectory ?? string.Empty)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // A rename counts as confirmed unless its original .ts path is still reported
                    // by a parse error of the JSX family after the rebuild. Each path is judged on
                    // its own.
                    var confirmed = renames.Where(rename => !stillBroken.Contains(rename.From)).ToArray();
                    var reverted = renames.Except(confirmed).ToArray();
                    foreach (var rename in reverted)
                    {
                        _files.Apply(workspaceRoot, [new ScaffoldFileEdit(rename.From, rename.Content)]);
                        _files.Delete(workspaceRoot, [rename.To]);
                        tracked.Remove(Normalize(rename.To));
                        tracked.Add(Normalize(rename.From));
                        // The reverted path stays in renameAttempted, so the same rename is never
                        // retried. The fixer is told why, so it looks at the file's syntax
                        // instead.
                        priorAttemptFeedback.Add(
                            $"Renaming {rename.From} to {rename.To} did not clear its parse errors, so it was undone. " +
                            "The extension is not the problem — the file's own syntax is.");
                    }

                    if (confirmed.Length > 0)
                    {
                        foreach (var rename in confirmed)
                        {
                            fixedFiles.Add(Normalize(rename.To));
                        }

                        if (onProgress is not null)
                        {
                            var names = string.Join(", ", confirmed.Select(r => Normalize(r.From)));
                            await onProgress(ScaffoldProgress.Repair(
                                    $"Renaming {confirmed.Length} file{(confirmed.Length == 1 ? string.Empty : "s")} — the code was fine, the extension was not",
                                    $"{names} contains JSX, and TypeScript only parses JSX in .tsx files. The reported \"syntax errors\" were the parser reading JSX as type syntax — nothing in the file was wrong, so no edit to its contents could have fixed it. Imports are extensionless, so the rename is the whole change.",
                                    Array.Empty<ScaffoldChangedFile>(),
                                    BuildFailureCause(report.Checks.Where(c => c.Status == ScaffoldCheckStatus.Failed).ToArray()),
                                    "Re-running the affected build checks to confirm the rename cleared it.",
                                    ComponentName(report.Checks.FirstOrDefault(c => c.Status == ScaffoldCheckStatus.Failed)?.Component ?? ScaffoldCheckComponent.Project)))
                                .ConfigureAwait(false);
                        }

                        // Reverted files are back on disk under their old names, so the checks
                        // they affect must be re-run. Otherwise the report would describe the .tsx
                        // state that no longer exists.
                        report = reverted.Length == 0
                            ? afterRename
                            : await ReverifyImpactedAsync(workspaceRoot, tracked, reverted.Select(r => r.From).ToArray(), afterRename, cancellationToken, onCheck, onCheckStarting, stage).ConfigureAwait(false);
                        continue;
                    }

                    // Every rename was undone and the files are as they were before, so the
                    // pre-rename verdict is the honest one again. This does not consume a repair
                    // attempt.
                    report = beforeRename;
                    continue;
                }
            }

            var failedChecks = report.Checks
                .Where(c => c.Status == ScaffoldCheckStatus.Failed)
                // A timeout carries no compiler output, so handing it to the fixer
                // teaches the model nothing - it can only guess. Only a check that
                // both failed and says WHY is worth a repair attempt.
                .Where(c => !c.TimedOut)
                .ToArray();
            // Only timeouts remain: no code edit resolves them.
            if (failedChecks.Length == 0)
            {
                _logger?.LogInformation(
                    "Scaffold build repair stopped: the only remaining failures are timeouts, which no code edit resolves.");
                break;
            }

            // Failures without any diagnostic output give the fixer nothing to work from.
            if (failedChecks.Length > 0 &&
                failedChecks.All(check => check.Errors.Count == 0))
            {
                _logger?.LogWarning(
                    "Scaffold build repair skipped: {FailedCount} check(s) failed with no diagnostic output, so there is nothing to repair from.",
                    failedChecks.Length);
                break;
            }

            // Snapshots are read after any renames and dependency edits above, so the fixer sees
            // current file names and manifests.
            var snapshots = ReadSnapshots(workspaceRoot, tracked, failedChecks, priorityFiles);

            ScaffoldFixResult proposal;
            IReadOnlyList<ScaffoldFileEdit> edits;
            try
            {
                proposal = await _fixer.ProposeFixAsync(
                    new ScaffoldFixRequest(
                        workspaceRoot, failedChecks, snapshots, priorityFiles, priorAttemptFeedback),
                    cancellationToken).ConfigureAwait(false);
                edits = proposal.Edits;
            }
            catch (ManagedCreditsExhaustedException)
            {
                // Running out of credits is not a repair failure. It is rethrown so the caller
                // sees it, instead of being folded into the generic stop below.
                throw;
            }
            catch (Exception ex)
            {
                // A model failure must never mask the underlying build verdict.
                // Keep the last honest verdict and stop repairing.
                _logger?.LogWarning(ex, "Scaffold build fixer threw; stopping repair with the last verdict.");
                // Nothing was applied in this attempt, so `report` still matches the files on
                // disk.
                break;
            }

            // Only edits to files this run already owns and approves. The fixer only
            // ever sees tracked files, but a model is not a trusted caller: constrain
            // it here, at the point of use, the same way PatchExecutor constrains its
            // own proposals. The deterministic repairability filter then applies only
            // when the caller supplied a concrete repairable set; a standalone revision
            // keeps its normal bounded-scope behaviour.
            ScaffoldFileEdit[] safeEdits = edits
                .Where(edit => edit != null
                               && !string.IsNullOrWhiteSpace(edit.TargetPath)
                               && !string.IsNullOrEmpty(edit.NewContent)
                               && IsWithinWorkspace(edit.TargetPath))
                // Catch a bad placeholder restore before the edit is applied to
                // disk, while the real content the edit would overwrite is still
                // readable. Applying it and letting a later pass notice would mean
                // two writes and a build cycle spent undoing a bad decision.
                .Where(edit => !IsBootPlaceholderRegression(_files.Read(workspaceRoot, edit.TargetPath), edit.NewContent))
                .Where(edit => !IsDestructiveRepair(workspaceRoot, edit))
                // The build signal that revealed a missing whole-file delete is
                // unrelated to the artifact being removed; this independent gate keeps
                // the requested deletion from being restored by a later repair pass.
                .Where(edit => !ReintroducesRemovedSymbol(workspaceRoot, edit, removedSymbol))

                // Never let a repair pass write a page into pages/ when the project already
                // routes through the App Router. <Html> outside pages/_document falls out of
                // an app/ page that did not pre-render; the deprecation warning is the output
                // of the built-in fallback, and following it fixes nothing.
                .Where(edit => !IntroducesASecondRouter(workspaceRoot, edit))
                // A .d.ts shim for a package the project LISTS does not make it resolve - it
                // hides the package's real types - and it turns a build error that names the
                // mistake ("Cannot find module 'nodemailer'", the package right there in
                // package.json) into one that does not, so the next attempt cannot tell what
                // it resolved either.
                .Where(edit => ShimmedDependency(workspaceRoot, edit) == null)
                // Last: on top of every safety gate above - all of which keep their
                // original decide-by-diagnostic behavior for a standalone revision,
                // a project with no repair plan behind it - reject any edit to a
                // file outside the known repairable set, when one was supplied.
                .Where(edit => IsRepairable(edit.TargetPath, repairableFiles))

                // package.json edits are normalized against the project's PostCSS config and
                // stylesheet before they are written.
                .Select(edit => NormalizePackageJsonEdit(workspaceRoot, edit))
                .ToArray();
            // Targets are compared after normalization, so an accepted edit is not reported as
            // rejected just because its path was spelled differently.
            var acceptedTargets = safeEdits
                .Select(edit => Normalize(edit.TargetPath))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Each rejected edit adds exactly one feedback line. The first matching reason wins:
            // out of scope, then shim, then second router, then the generic guard. The feedback
            // accumulates across attempts.
            foreach (var edit in edits.Where(edit => edit is not null && !string.IsNullOrWhiteSpace(edit.TargetPath)))
            {
                if (acceptedTargets.Contains(Normalize(edit.TargetPath)))
                {
                    continue;
                }

                priorAttemptFeedback.Add(
                    IsRepairable(edit.TargetPath, repairableFiles)
                        ? ShimmedDependency(workspaceRoot, edit) is { } shimmed
                            ? $"{Normalize(edit.TargetPath)} was rejected: it declares its own types for '{shimmed}', a package this project already lists as a dependency, and would hide the package's real exports once it is installed. A 'cannot find module' error for a listed dependency means it is not installed yet - the dependency install handles it. Fix the code against the package's real exports instead."
                            : IntroducesASecondRouter(workspaceRoot, edit)
                                ? $"Creating {Normalize(edit.TargetPath)} was rejected: this app routes through app/, and adding a pages/ file gives it a second router. The \"<Html> should not be imported outside of pages/_document\" error does NOT mean that file is missing — it is what Next reports when an app/ page fails to pre-render and the built-in error page is reached instead. Fix the page that fails to render; the routers are not the problem."
                                : $"The proposed edit for {Normalize(edit.TargetPath)} was rejected by a workspace, content-preservation, or requested-removal safety guard. Preserve the existing file and propose a smaller coherent correction."
                        : $"{Normalize(edit.TargetPath)} is not part of the approved change, so it is not edited. A failure there was not caused by the change; fix only the changed files, or leave the failure as it is.");
            }

            // The fixer had its chance and every proposal was filtered out, so another round would
            // ask the same question against the same verdict.
            if (safeEdits.Length == 0)
            {
                _logger?.LogInformation(
                    "Scaffold build fixer proposed no applicable edits at attempt {Attempt}.", attempts + 1);
                break;
            }

            // Before applying: the content the file already holds and the change
            // this edit makes to it, per file. `Apply` overwrites without a merge,
            // so this is the only point where "what is about to be lost" exists.
            var changed = new List<ScaffoldChangedFile>(safeEdits.Length);
            // A null value marks a file that did not exist before. A rollback deletes these files
            // instead of restoring them.
            var beforeByTarget = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            foreach (var edit in safeEdits)
            {
                var before = _files.Read(workspaceRoot, edit.TargetPath);
                beforeByTarget[Normalize(edit.TargetPath)] = before;
                changed.Add(ScaffoldLineDiff.Build(Normalize(edit.TargetPath), before, edit.NewContent));
            }

            // The fixer answered with the file it already had — true of every one of its
            // edits — so "applying a fix" would say it while changing nothing. Reporting
            // that as a repair is what labelled a run "10 repair attempts" when every one
            // of them wrote back an identical file, and an identical file reads as the
            // project refusing to open rather than as a model restating it.
            var wroteNothing = changed.Count > 0 && changed.All(file => file.LinesAdded == 0 && file.LinesRemoved == 0);
            if (onProgress is not null && !wroteNothing)
            {
                var why = !string.IsNullOrWhiteSpace(proposal.Explanation)
                    ? proposal.Explanation.Trim()
                    : BuildRepairRationale(failedChecks, changed);
                await onProgress(ScaffoldProgress.Repair(
                        $"Applying an automatic fix — {changed.Count} file{(changed.Count == 1 ? string.Empty : "s")} changed",
                        why,
                        changed,
                        BuildFailureCause(failedChecks),
                        "Re-running the affected build checks to confirm the fix.",
                        ComponentName(failedChecks[0].Component)))
                    .ConfigureAwait(false);
            }

            var applied = _files.Apply(workspaceRoot, safeEdits);
            // Nothing reached disk, so rebuilding would only reproduce the same verdict.
            if (applied.Count == 0)
            {
                break;
            }

            foreach (var file in applied)
            {
                tracked.Add(Normalize(file));
            }

            // Counted before the no-change check, so byte-identical answers still consume the
            // budget and the loop cannot spin on them.
            attempts++;
            _logger?.LogInformation(
                "Scaffold build repair attempt {Attempt} applied {Count} file(s).", attempts, applied.Count);

            if (wroteNothing)
            {
                priorAttemptFeedback.Add(
                    $"Attempt {attempts} wrote nothing: every file it returned was byte-identical to the file " +
                    "already on disk. Return the corrected content, or a different file.");
                _logger?.LogInformation(
                    "Scaffold build repair attempt {Attempt} wrote no content; skipped re-verify and review.", attempts);
                continue;
            }

            // The files just changed, so re-verify should re-run what they can break
            // and nothing else. A backend file is not a change to the frontend, and a
            // frontend file is not a change to the other half. Checks that were
            // failing are always re-run, so nothing that needed proving goes unproven;
            // this only stops proving what could not have moved.
            var beforeReport = report;
            var provisionalReport = await ReverifyImpactedAsync(
                    workspaceRoot, tracked, applied, report, cancellationToken, onCheck, onCheckStarting, stage)
                .ConfigureAwait(false);

            // Keeps the repair by default when the fixer has no reviewer or the build is now
            // green. Only a reviewer can veto.
            var keepProvisionalRepair = true;
            ScaffoldRepairAttemptDecision? provisionalDecision = null;
            if (provisionalReport.AnyFailed
                && _fixer is IScaffoldRepairAttemptReviewer reviewer)
            {
                provisionalDecision = await reviewer.ReviewAttemptAsync(
                    new ScaffoldRepairAttemptReview(
                        beforeReport.Checks
                            .Where(check => check.Status == ScaffoldCheckStatus.Failed)
                            .ToArray(),
                        provisionalReport.Checks
                            .Where(check => check.Status == ScaffoldCheckStatus.Failed)
                            .ToArray(),
                        changed),
                    cancellationToken).ConfigureAwait(false);
                keepProvisionalRepair = provisionalDecision.Keep;
            }

            if (!keepProvisionalRepair)
            {
                // Files that existed before are rewritten with their old content, and files this
                // attempt created are deleted, so the disk matches `beforeReport` again.
                var restored = beforeByTarget
                    .Where(pair => pair.Value is not null)
                    .Select(pair => new ScaffoldFileEdit(pair.Key, pair.Value!))
                    .ToArray();
                if (restored.Length > 0)
                {
                    _files.Apply(workspaceRoot, restored);
                }

                var createdPaths = beforeByTarget
                    .Where(pair => pair.Value is null)
                    .Select(pair => pair.Key)
                    .ToArray();
                if (createdPaths.Length > 0)
                {
                    _files.Delete(workspaceRoot, createdPaths);
                    foreach (var path in createdPaths)
                    {
                        // Removes the normalized key, which matches how `tracked` stores paths.
                        tracked.Remove(path);
                    }
                }

                var rejectionReason = provisionalDecision?.Reason
                    ?? "The provisional repair did not preserve a coherent contract.";
                priorAttemptFeedback.Add($"Attempt {attempts} was rolled back: {rejectionReason}");
                if (!string.IsNullOrWhiteSpace(provisionalDecision?.NextInstruction))
                {
                    priorAttemptFeedback.Add(provisionalDecision.NextInstruction);
                }

                _logger?.LogInformation(
                    "Scaffold build repair attempt {Attempt} rolled back after model review. reason={Reason}",
                    attempts, rejectionReason);
                if (onProgress is not null)
                {
                    await onProgress(ScaffoldProgress.Build(
                            $"That repair was not coherent, so I rolled it back before trying a different root-cause correction. {rejectionReason}"))
                        .ConfigureAwait(false);
                }

                // The files are back as they were, so the pre-attempt verdict applies again. The
                // attempt still counts against the cap.
                report = beforeReport;
                continue;
            }

            report = provisionalReport;
            // Only kept repairs reach the report's file list and line impact. Rolled-back ones
            // appear only in feedback.
            fixedFiles.AddRange(applied.Select(Normalize));
            repairImpact.AddRange(changed);
            if (provisionalDecision is not null
                && !string.IsNullOrWhiteSpace(provisionalDecision.NextInstruction))
            {
                priorAttemptFeedback.Add(provisionalDecision.NextInstruction);
            }

            if (report.AnyFailed)
            {
                _logger?.LogInformation(
                    "Scaffold build still failing after repair attempt {Attempt}.\n{Summary}",
                    attempts, report.Summarize());
            }
        }

        // The same file touched in several attempts is listed once.
        return new ScaffoldRepairReport(report, attempts, fixedFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), repairImpact);
    }

    /// <summary>
    /// Re-runs only what <paramref name="repairedFiles"/> can plausibly break, plus every
    /// check that was failing or has no verdict yet, and folds the result back over
    /// <paramref name="priorReport"/> so an untouched check keeps its already-known
    /// verdict instead of being reported as skipped.
    ///
    /// This is what stops one repair attempt from re-running the whole build: a fix to
    /// one file does not need the other side of the scaffold to prove anything.
    /// </summary>
    private async Task<ScaffoldVerificationReport> ReverifyImpactedAsync(
        string workspaceRoot,
        IReadOnlyCollection<string> tracked,
        IReadOnlyList<string> repairedFiles,
        ScaffoldVerificationReport priorReport,
        CancellationToken cancellationToken,
        Func<BuildCheck, BuildCommandOutcome, Task>? onCheck,
        Func<BuildCheck, Task>? onCheckStarting,
        ScaffoldVerificationStage? stage = null)
    {
        // A supplied stage plans its own checks against the workspace. Without one, the plan is
        // derived from the tracked files alone.
        var allChecks = stage is { } selected
            ? ScaffoldBuildPlanner.PlanFor(selected, workspaceRoot, tracked)
            : ScaffoldBuildPlanner.Plan(tracked);
        // With no checks planned, there is nothing to re-run and the prior verdict stands.
        if (allChecks.Count == 0)
        {
            return priorReport;
        }

        // Labels act as check identity across runs and must be unique ignoring case. ToDictionary
        // throws on a duplicate.
        var priorByLabel = priorReport.Checks.ToDictionary(c => c.Label, StringComparer.OrdinalIgnoreCase);

        // A check is re-run when it has no earlier verdict, was failing, or is impacted by one of
        // the repaired files. A check that passed and was not touched keeps its old result.
        var targeted = allChecks
            .Where(check =>
                !priorByLabel.TryGetValue(check.Label, out var prior)
                || prior.Status == ScaffoldCheckStatus.Failed
                || repairedFiles.Any(file => ScaffoldBuildPlanner.IsImpactedBy(check, file)))
            .ToList();

        if (targeted.Count == 0)
        {
            return priorReport;
        }

        var rerun = await _verifier
            .RunChecksAsync(workspaceRoot, targeted, cancellationToken, onCheck, onCheckStarting)
            .ConfigureAwait(false);
        var rerunByLabel = rerun.ToDictionary(r => r.Label, StringComparer.OrdinalIgnoreCase);

        // The merged list follows the current plan's order and membership. A check that dropped
        // out of the plan is dropped from the report.
        var merged = allChecks
            .Select(check => rerunByLabel.TryGetValue(check.Label, out var fresh)
                ? fresh
                : priorByLabel.TryGetValue(check.Label, out var old)
                    ? old
                    // Neither re-run now nor known from before: this repair pass
                    // introduced a project, so the build has no verdict on it yet.
                    : new ScaffoldCheckResult(check.Label, ScaffoldCheckStatus.Skipped, "not re-run", new List<string>()))
            .ToList();

        return new ScaffoldVerificationReport(merged, affectsRepairBudget: true);
    }

    /// <summary>
    /// What actually went wrong, in the user's terms, ahead of what was done about
    /// it. A situation line reading "fixing X" without ever naming the failure was
    /// half the story and unreadable on its own.
    /// </summary>
    private static string BuildFailureCause(IReadOnlyList<ScaffoldCheckResult> failedChecks)
    {
        // Prefers a check that printed errors, so the line shown can quote one. It falls back to
        // any failed check.
        var check = failedChecks.FirstOrDefault(c => c.Errors.Count > 0) ?? failedChecks.FirstOrDefault();
        if (check is null)
        {
            return "The build failed.";
        }

        // The first ERROR LINE, not the first error, and not a phrase fished out of
        // them: the names being asked for (which project, why it no longer compiles)
        // are arbitrary and therefore not matchable in advance. The line itself is
        // what the compiler printed, which is the honesty that was asked for.
        var first = check.Errors.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e))?.Trim();
        var whatFailed = $"The '{check.Label}' check failed";

        return string.IsNullOrWhiteSpace(first)
            ? whatFailed + "."
            : whatFailed + ": " + Shorten(first, 160);
    }

    private static string BuildRepairRationale(
        IReadOnlyList<ScaffoldCheckResult> failedChecks,
        IReadOnlyList<ScaffoldChangedFile> changed)
    {
        var builder = new System.Text.StringBuilder();
        var check = failedChecks.FirstOrDefault();
        builder.Append(check is null ? "The build failed." : $"The '{check.Label}' check failed.");
        builder.Append(" Updating ").Append(changed.Count).Append(changed.Count == 1 ? " file" : " files");

        // Named only while the list stays readable; past that, the count is what is
        // useful and a long path list is noise.
        var named = string.Join(", ", changed.Select(c => c.Path));
        // With 240 characters, about a handful of paths fit. Beyond that, only the count is shown.
        if (named.Length > 0 && named.Length <= 240)
        {
            builder.Append(" (").Append(named).Append(')');
        }

        builder.Append(" to fix it.");
        return builder.ToString();
    }

    private static string Shorten(string value, int max)
    {
        var trimmed = value.Trim();
        // The limit counts characters before the ellipsis, so the result can be max + 1 long.
        return trimmed.Length <= max
            ? trimmed
            : trimmed[..max].TrimEnd() + "…";
    }

    internal static string? ComponentName(ScaffoldCheckComponent component) => component switch
    {
        ScaffoldCheckComponent.Frontend => "frontend",
        ScaffoldCheckComponent.Backend => "backend",
        _ => null,
    };

    /// <summary>
    /// Names what a backend build command is actually compiling, read off its own
    /// arguments rather than off the check's label. A .NET build targets exactly one
    /// project file, and which one is ground truth about what gets compiled; "the
    /// backend" is still the right answer for the main API project, which is what almost
    /// every scaffold's build is.
    /// </summary>
    internal static string? SubjectOf(BuildCheck check)
    {
        if (!string.Equals(check.FileName, "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var match = DotnetBuildProjectRegex().Match(check.Arguments ?? string.Empty);
        if (!match.Success)
        {
            return null;
        }

        var project = match.Groups["project"].Value.Replace('\\', '/');
        // When there is no slash, LastIndexOf returns -1 and the slice starts at 0, so a bare
        // "Api.csproj" is kept whole.
        var fileName = project[(project.LastIndexOf('/') + 1)..];

        // `dotnet build <solution>.sln` builds the whole backend, not one project --
        // saying "tests" for it would describe the wrong subject entirely, which is
        // exactly what the file-name heuristic below would otherwise do (a solution
        // file is none of the sentinels it checks for).
        if (fileName.EndsWith(".sln", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Checked as a pair: `.Tests.csproj` and `.Test.csproj` are the two spellings
        // checks actually use -- the backend check builds `*.Tests.csproj`, and
        // nothing else in the codebase names a test project either way.
        return fileName.EndsWith(".Tests.csproj", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".Test.csproj", StringComparison.OrdinalIgnoreCase)
            ? "the backend's tests"
            : "the backend";
    }

    [GeneratedRegex(@"build\s+""?(?<project>[^""]+\.(?:csproj|sln))""?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DotnetBuildProjectRegex();

    private static string Capitalize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var first = char.ToUpperInvariant(text[0]);
        // Only the first character changes: "the backend's tests" becomes "The backend's tests".
        return first + text[1..];
    }

    /// <summary>
    /// What is about to take time, named for the user rather than handed back as a bare
    /// command line. Announced BEFORE the process is launched: for an install this
    /// verdict is routinely the slowest thing a run does, and a screen that goes quiet
    /// for a minute reads as broken.
    /// </summary>
    internal static string DescribeCheckStarting(BuildCheck check)
    {
        if (check is null)
        {
            return "Building the project now.";
        }

        if (check.InstallsDependencies)
        {
            // Dependencies already present means this check only confirms them, so the
            // slow-install warning is skipped.
            if (check.Component == ScaffoldCheckComponent.Frontend && check.DependenciesAlreadyPresent)
            {
                return "Checking the front end's dependencies.";
            }

            if (check.Component != ScaffoldCheckComponent.Frontend && check.DependenciesAlreadyPresent)
            {
                return "Checking dependencies.";
            }

            return check.Component == ScaffoldCheckComponent.Frontend
                ? "Installing the front end's dependencies — this is usually the slowest part."
                : "Installing dependencies — this is usually the slowest part.";
        }

        return check.Component switch
        {
            ScaffoldCheckComponent.Backend => SubjectOf(check) is { } backend
                ? $"Building {backend} now."
                : "Building the backend now. It compiles the whole API, so give it a moment.",
            ScaffoldCheckComponent.Frontend => "Building the front end now.",
            _ => "Building the project now.",
        };
    }

    /// <summary>
    /// The verdict half of the same story <see cref="DescribeCheckStarting"/> tells up
    /// front, so a screen shows words in place of a bare "build" from the start of a run
    /// to its end rather than switching vocabulary only after ten seconds of silence.
    /// </summary>
    internal static string DescribeCheckFinished(BuildCheck check, bool passed)
    {
        if (passed)
        {
            // Order matters: the install cases come before the component defaults, so a backend
            // install is never announced as "compiled cleanly".
            return check.Component switch
            {
                ScaffoldCheckComponent.Backend when check.InstallsDependencies => "The backend's dependencies are in place.",
                ScaffoldCheckComponent.Frontend when check.InstallsDependencies => "The front end's dependencies are in place.",
                _ when check.InstallsDependencies => "Dependencies are in place.",
                ScaffoldCheckComponent.Backend => SubjectOf(check) is { } subject
                    ? $"{Capitalize(subject)} compiled cleanly."
                    : "The backend compiled cleanly.",
                ScaffoldCheckComponent.Frontend => "The front end built cleanly.",
                _ => "The project compiled cleanly.",
            };
        }

        return check.Component switch
        {
            ScaffoldCheckComponent.Backend => SubjectOf(check) is { } subject
                ? $"{Capitalize(subject)} did not compile — reading the errors now."
                : "The backend did not compile — reading the errors now.",
            ScaffoldCheckComponent.Frontend => "The front end did not build — reading the errors now.",
            _ => "That did not build — reading the errors now.",
        };
    }

    private static string CombineOutput(string stdout, string stderr)
    {
        // Stderr is where .NET puts build diagnostics; concatenating (rather
        // than ignoring one stream) is what keeps real compiler errors from
        // being discarded, which the original build screen did.
        var combined = ScaffoldBuildVerifier.StripAnsi(string.IsNullOrWhiteSpace(stderr)
            ? stdout ?? string.Empty
            : stdout + "\n" + stderr).Replace("\r\n", "\n").TrimEnd();

        const int MaxChars = 12000;
        // Keeps the last 12,000 characters rather than the first, because build output tends to
        // end with the errors themselves.
        return combined.Length <= MaxChars ? combined : "… (earlier output trimmed)\n" + combined[^MaxChars..];
    }

    private IReadOnlyList<ScaffoldFileSnapshot> ReadSnapshots(
        string workspaceRoot,
        IReadOnlyCollection<string> tracked,
        IReadOnlyList<ScaffoldCheckResult> failedChecks,
        IReadOnlyList<string>? priorityFiles)
    {
        var snapshots = new List<ScaffoldFileSnapshot>();
        var included = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var totalChars = 0;

        // The count and size caps are checked before deduplication, and a path already included is
        // skipped. Whichever pass reaches a file first decides where it ranks.
        void AddSnapshot(string path, string content)
        {
            if (snapshots.Count >= MaxFilesToShowFixer || totalChars >= MaxTotalCharsToShowFixer)
            {
                return;
            }

            if (!included.Add(Normalize(path)))
            {
                return;
            }

            // The slice is limited by the per-file cap and by what is left of the total. For
            // example, with 598,000 characters already used and a 10,000-character file,
            // min(10000, min(6000, 2000)) = 2000 characters are kept.
            var len = Math.Min(content.Length, Math.Min(MaxCharsPerFile, MaxTotalCharsToShowFixer - totalChars));
            snapshots.Add(new ScaffoldFileSnapshot(path, content[..len]));
            totalChars += len;
        }

        // 1) Files explicitly referenced by build diagnostic output come first —
        //    these are the files the model is most likely to be repairing right now.
        foreach (var referencedPath in ExtractReferencedPaths(failedChecks))
        {
            // A path that falls outside the workspace still comes back relative and is read under
            // the workspace root, never from elsewhere on disk.
            var relative = ResolveDiagnosticPathToWorkspaceRelative(workspaceRoot, referencedPath);
            if (relative is null)
            {
                continue;
            }

            var content = _files.Read(workspaceRoot, relative);
            if (content is not null)
            {
                AddSnapshot(relative, content);
            }
        }

        // 2) Error text can name only a configuration file while the repair point is in C#:
        //    EF Core's runtime model failure names AppDbContext.cs, not Program.cs.
        //    Resolve compiler-rendered member/type names against the source already
        //    supplied by the workspace instead of probing a hard-coded lifecycle file.
        var failureText = string.Join(
            "\n",
            failedChecks.SelectMany(check => check.Errors.Append(check.DiagnosticOutput)));
        // Only source extensions already seen among the referenced and tracked files are searched,
        // so a C#-only failure never scans TypeScript and the reverse.
        foreach (var declaring in CompilerNamedDeclarations.DeclaringFiles(
                     workspaceRoot,
                     failureText,
                     SourceExtensionsOf(ExtractReferencedPaths(failedChecks).Concat(tracked))))
        {
            var content = _files.Read(workspaceRoot, declaring);
            if (content is not null)
            {
                AddSnapshot(declaring, content);
            }
        }

        // 3) Then the page's declared focus paths (its owned files and source
        //    directories), in deterministic order, truncated both by file count
        //    and by a total character cap so an oversized workspace (node_modules
        //    present, many pages generated) cannot balloon the prompt.
        foreach (var path in priorityFiles ?? Array.Empty<string>())
        {
            var content = _files.Read(workspaceRoot, path);
            if (content is not null)
            {
                AddSnapshot(path, content);
            }
        }

        // 4) Last, an unstructured sample of everything else this run owns.
        foreach (var path in tracked.OrderBy(Normalize, StringComparer.OrdinalIgnoreCase))
        {
            // Both checks are repeated here, so this last, largest pass stops reading files once a
            // cap is hit, instead of calling AddSnapshot for each remaining path.
            if (snapshots.Count >= MaxFilesToShowFixer)
            {
                break;
            }

            if (totalChars >= MaxTotalCharsToShowFixer)
            {
                break;
            }

            if (included.Contains(Normalize(path)))
            {
                continue;
            }

            var content = _files.Read(workspaceRoot, path);
            if (content is not null)
            {
                AddSnapshot(path, content);
            }
        }

        return snapshots;
    }

    /// <summary>
    /// Every plain .ts file (not a .d.ts) that a failed check reports with one of the
    /// parser errors JSX produces in a non-JSX file, made relative to the workspace
    /// through the check's working directory, each listed once.
    /// </summary>
    internal static IReadOnlyList<string> FindParseBrokenTypeScriptFiles(
        IReadOnlyList<ScaffoldCheckResult> failedChecks,
        Func<ScaffoldCheckResult, string> workingDirectoryOf)
    {
        var targets = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var check in failedChecks)
        {
            // Diagnostics may appear only in the raw output, not in the parsed error lines, so
            // both are scanned.
            var text = string.Join('\n', check.Errors.Append(check.DiagnosticOutput ?? string.Empty));
            foreach (Match match in TypeScriptDiagnosticRegex.Matches(text))
            {
                if (!JsxInPlainTypeScriptCodes.Contains(match.Groups["code"].Value))
                {
                    continue;
                }

                var path = match.Groups["path"].Value.Trim().Replace('\\', '/');
                // Declaration files are excluded, since renaming a .d.ts to .d.tsx would not make
                // it a JSX file.
                if (!path.EndsWith(".ts", StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith(".d.ts", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var workingDirectory = (workingDirectoryOf(check) ?? string.Empty)
                    .Replace('\\', '/')
                    .Trim('/');
                // For a check run in "web" that reports "src/a.ts", the target is "web/src/a.ts".
                var relative = workingDirectory.Length == 0 ? path : workingDirectory + "/" + path;
                if (seen.Add(relative))
                {
                    targets.Add(relative);
                }
            }
        }

        return targets;
    }

    private static IReadOnlyCollection<string> SourceExtensionsOf(IEnumerable<string> paths)
    {
        var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Path.GetExtension returns only the last extension, so "x.d.ts" counts as ".ts".
        foreach (var extension in paths.Select(path => Path.GetExtension(path).ToLowerInvariant()))
        {
            switch (extension)
            {
                case ".cs":
                    extensions.Add(".cs");
                    break;
                case ".ts":
                case ".js":
                case ".tsx":
                case ".jsx":
                case ".mjs":
                case ".cjs":
                    // Frontend/Node impacts name JavaScript or TypeScript companions; the
                    // resolver checks which companions the project's files actually declare.
                    extensions.UnionWith([".ts", ".tsx", ".js", ".jsx"]);
                    break;
                case ".py":
                    extensions.Add(".py");
                    break;
            }
        }

        return extensions;
    }

    private static IReadOnlyList<string> ExtractReferencedPaths(IReadOnlyList<ScaffoldCheckResult> failedChecks)
    {
        var paths = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var check in failedChecks)
        {
            foreach (var error in check.Errors)
            {
                if (string.IsNullOrEmpty(error))
                {
                    continue;
                }

                foreach (Match match in DiagnosticPathRegex.Matches(error))
                {
                    // Group 1 is the path without its position suffix. Deduplication is
                    // case-insensitive across every error of every check.
                    var candidate = match.Groups[1].Value;
                    if (seen.Add(candidate))
                    {
                        paths.Add(candidate);
                    }
                }
            }
        }

        return paths;
    }

    /// <summary>
    /// Converts an absolute build-error path (forward or backward slashes, with a leading
    /// drive letter on Windows) to the workspace-relative form the rest of the repair
    /// pipeline uses. Comparison is case-insensitive: Windows reports paths under whatever
    /// casing the disk happens to use, which does not always match how the workspace was
    /// created. Any other path comes back with its drive and leading slashes removed, so it
    /// is only ever read relative to the workspace. Null for a blank path or the workspace
    /// root itself.
    /// </summary>
    internal static string? ResolveDiagnosticPathToWorkspaceRelative(string workspaceRoot, string referenced)
    {
        static string StripDrive(string value) =>
            Regex.Replace((value ?? string.Empty).Replace('\\', '/').Trim(), "^[A-Za-z]:", string.Empty).Trim('/');

        if (string.IsNullOrWhiteSpace(referenced))
        {
            return null;
        }

        var normalizedRoot = StripDrive(workspaceRoot);
        var normalizedPath = StripDrive(referenced);
        // A reference that is only a drive or slashes reduces to empty and names no file.
        if (normalizedPath.Length == 0)
        {
            return null;
        }

        if (normalizedRoot.Length > 0)
        {
            // The reference equals the root itself, so it is a directory, not a file to read.
            if (normalizedPath.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            {
                // The workspace root itself is a directory, never a readable file.
                return null;
            }

            if (normalizedPath.StartsWith(normalizedRoot + "/", StringComparison.OrdinalIgnoreCase))
            {
                // With root "/work/ws" and a reported path "C:\work\ws\src\a.ts", both reduce to
                // "work/ws..." once the drive and slashes are stripped, and the result is
                // "src/a.ts".
                return normalizedPath[(normalizedRoot.Length + 1)..];
            }
        }

        // An already-relative path, or one reported outside this workspace: returned as it
        // is and read relative to the workspace.
        return normalizedPath;
    }

    /// <summary>
    /// Every module name a file's own text declares. Only direct, in-file
    /// `declare module "x" {` declarations count: a `.d.ts` shipped by some other
    /// installed package declares into THAT package's namespace, not by giving a
    /// bare project-local name that shadows its real types, so it is not this
    /// failure and is correctly never matched here.
    /// </summary>
    internal static IReadOnlyList<string> DeclaredPackageModules(string content) =>
        string.IsNullOrEmpty(content)
            ? []
            : DeclaredModule.Matches(content)
                .Select(match => match.Groups[1].Value)
                .Where(name => !name.StartsWith('.') && !name.StartsWith('/') && !name.Contains('*'))
                .Distinct(StringComparer.Ordinal)
                .ToArray();

    /// <summary>
    /// The nearest package.json at or above a project-relative file, as: the
    /// directory it governs, and every package name its dependency fields
    /// declare. A manifest that cannot be parsed still ends the search, with no names.
    /// </summary>
    private (string Directory, IReadOnlySet<string> Names)? NearestPackage(
        string workspaceRoot, string relativeFile)
    {
        // Starting from a file's directory, the search goes upward. For "web/src/x.d.ts" it reads
        // web/src/package.json, then web/package.json, then package.json.
        var directory = Path.GetDirectoryName(Normalize(relativeFile).Replace('\\', '/'))?.Replace('\\', '/') ?? string.Empty;
        while (true)
        {
            var content = _files.Read(workspaceRoot, directory.Length == 0 ? "package.json" : directory + "/package.json");
            if (content is { })
            {
                var names = new HashSet<string>(StringComparer.Ordinal);
                try
                {
                    using var document = JsonDocument.Parse(content);
                    foreach (var field in new[] { "dependencies", "devDependencies", "peerDependencies" })
                    {
                        if (document.RootElement.TryGetProperty(field, out var deps)
                            && deps.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var dependency in deps.EnumerateObject())
                            {
                                names.Add(dependency.Name);
                            }
                        }
                    }
                }
                catch (JsonException)
                {
                }

                return (directory, names);
            }

            if (directory.Length == 0)
            {
                return null;
            }

            // At a top-level directory, GetDirectoryName returns empty, so the next pass reads the
            // root manifest before the loop ends.
            directory = Path.GetDirectoryName(directory)?.Replace('\\', '/') ?? string.Empty;
        }
    }

    /// <summary>
    /// The declared dependency, if any, that an edit would declare types for and
    /// shadow instead of importing - or <c>null</c> when the edit declares nothing
    /// in conflict. Matching is per NEAREST package.json, so a .d.ts in the
    /// frontend never trips over a dependency that merely exists elsewhere in the
    /// workspace: shadowing a real package is only a defect in the project that
    /// lists it, and everywhere else declaring types for it is correct.
    /// </summary>
    private string? ShimmedDependency(string workspaceRoot, ScaffoldFileEdit edit)
    {
        // ".d.ts" also ends in ".ts", so declaration files are covered here.
        if (!edit.TargetPath.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var declared = DeclaredPackageModules(edit.NewContent);
        if (declared.Count == 0)
        {
            return null;
        }

        var package = NearestPackage(workspaceRoot, edit.TargetPath);
        return package is null
            ? null
            : declared.FirstOrDefault(name => package.Value.Names.Contains(name));
    }

    /// <summary>
    /// Every `.d.ts` file among <paramref name="files"/> whose ambient module declarations
    /// all name packages the nearest package.json lists AND that are installed in its
    /// node_modules is deleted, because the real types now resolve and the shim only
    /// hides them.
    ///
    /// Run ahead of the first verify, so the build is judged against the real types
    /// rather than a shim the installed package already made unnecessary.
    /// </summary>
    private async Task RemoveShimsOfInstalledPackagesAsync(
        string workspaceRoot,
        IReadOnlyList<string> files,
        Func<ScaffoldProgress, Task>? onProgress)
    {
        foreach (var file in files.Where(f => f.EndsWith(".d.ts", StringComparison.OrdinalIgnoreCase))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var declared = DeclaredPackageModules(_files.Read(workspaceRoot, file));
            if (declared.Count == 0)
            {
                continue;
            }

            var package = NearestPackage(workspaceRoot, file);
            if (package is null)
            {
                continue;
            }

            // A declaration counts as "installed" only where the name actually resolves:
            // listed by the nearest manifest and present in that project's node_modules.
            var prefix = package.Value.Directory.Length == 0 ? string.Empty : package.Value.Directory + "/";
            // All declared names must be listed and present in node_modules. A shim that covers
            // one installed package and one missing package is kept whole.
            var installed = declared.All(name =>
                package.Value.Names.Contains(name)
                && _files.Read(workspaceRoot, prefix + "node_modules/" + name + "/package.json") is not null);
            if (!installed)
            {
                continue;
            }

            // A zero count means the delete did not happen, so nothing is logged or announced.
            if (_files.Delete(workspaceRoot, [file]).Count == 0)
            {
                continue;
            }

            _logger?.LogInformation(
                "Removed type shim {File}: it hid the installed package(s) {Packages}.",
                file,
                string.Join(", ", declared));
            if (onProgress is not null)
            {
                await onProgress(ScaffoldProgress.Decision(
                    $"Whether to keep {Normalize(file)}",
                    $"remove it",
                    $"it declares its own types for {string.Join(", ", declared)}, which is now installed with its real types")).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// True when an edit would create a new <c>pages/</c> (or <c>src/pages/</c>) file in a
    /// project that already has an App Router layout. That changes the project's routing
    /// architecture rather than repairing the failing page. Editing an existing pages/
    /// file is always allowed.
    /// </summary>
    private bool IntroducesASecondRouter(string workspaceRoot, ScaffoldFileEdit edit)
    {
        var path = Normalize(edit.TargetPath).Replace('\\', '/');
        var underPages = path.StartsWith("pages/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("src/pages/", StringComparison.OrdinalIgnoreCase);
        if (!underPages)
        {
            return false;
        }

        // Editing an existing pages/ file is allowed: it is a legitimate part of a
        // deliberately mixed / migration layout. Only a page that would CREATE the
        // first pages-router file in a project that already routes through app/ is
        // turned away, because that is the build-check-only "fix" that hides a
        // legitimate App Router rendering failure rather than repairing it.
        if (_files.Read(workspaceRoot, edit.TargetPath) is not null)
        {
            return false;
        }

        // Only these four layout paths mark an App Router. A project without one may create pages/
        // files freely.
        var hasAppRouter = _files.Read(workspaceRoot, "app/layout.tsx") is not null
                           || _files.Read(workspaceRoot, "app/layout.jsx") is not null
                           || _files.Read(workspaceRoot, "src/app/layout.tsx") is not null
                           || _files.Read(workspaceRoot, "src/app/layout.jsx") is not null;
        return hasAppRouter;
    }

    /// <summary>
    /// True when an edit would restore the compile-time placeholder (see
    /// <see cref="BootPlaceholderMarkers"/>) over existing content that is not
    /// itself the placeholder. A target with nothing yet on disk is never a
    /// regression: that path is exactly how the scaffold bootstrap template
    /// gets written in the first place.
    /// </summary>
    internal static bool IsBootPlaceholderRegression(string? currentContent, string newContent) =>
        ContainsBootMarker(newContent)
        && !string.IsNullOrWhiteSpace(currentContent)
        && !ContainsBootMarker(currentContent!);

    private static bool ContainsBootMarker(string content) =>
        BootPlaceholderMarkers.Any(marker => content.Contains(marker, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when an edit removes a large fraction of the file's current body, or
    /// replaces most of it, as judged by <see cref="PatchCoverageValidator"/>. This is
    /// what happens when real implementation details are omitted from the new content.
    /// </summary>
    private bool IsDestructiveRepair(string workspaceRoot, ScaffoldFileEdit edit)
    {
        var before = _files.Read(workspaceRoot, edit.TargetPath);
        // A new or empty file has no body to lose.
        if (string.IsNullOrEmpty(before))
        {
            return false;
        }

        // Two independent tests, both skipped for files under 20 lines. A loss check uses a 0.20
        // ratio. A replacement check uses a 0.50 retention floor. Either one alone rejects the
        // edit.
        var detail = PatchCoverageValidator.DescribeBulkContentLoss(
                allowFullFileRewrite: false,
                before,
                edit.NewContent,
                RepairContentLossRatio,
                RepairContentLossMinimumFileLines)
            ?? PatchCoverageValidator.DescribeBulkContentReplacement(
                before,
                edit.NewContent,
                RepairContentRetentionFloor,
                RepairContentLossMinimumFileLines);
        if (detail is null)
        {
            return false;
        }

        _logger?.LogWarning(
            "Scaffold build repair rejected a destructive edit to {TargetPath}. {Detail}",
            Normalize(edit.TargetPath), detail);
        return true;
    }

    /// <summary>
    /// True when a repair edit would reintroduce a symbol this run was asked to remove,
    /// as judged by <see cref="GarneTo.Api.Core.Agent.Patching.Planning.SymbolRemovalIntent"/>
    /// against the target file's current content.
    /// </summary>
    private bool ReintroducesRemovedSymbol(string workspaceRoot, ScaffoldFileEdit edit, string? removedSymbol)
    {
        // No symbol was asked to be removed, so this gate does not apply.
        if (string.IsNullOrWhiteSpace(removedSymbol))
        {
            return false;
        }

        var before = _files.Read(workspaceRoot, edit.TargetPath);
        if (!SymbolRemovalIntent.Reintroduces(removedSymbol, before, edit.NewContent))
        {
            return false;
        }

        _logger?.LogWarning(
            "Scaffold build repair rejected an edit to {TargetPath} that would reintroduce '{Symbol}', which this run was asked to delete.",
            Normalize(edit.TargetPath),
            removedSymbol);
        return true;
    }

    /// <summary>
    /// True when no repairable set was supplied (a standalone revision), or when
    /// <paramref name="targetPath"/> is one of the files in it.
    /// </summary>
    private static bool IsRepairable(string targetPath, IReadOnlyCollection<string>? repairableFiles)
    {
        // Paths are compared after normalization and ignoring case, so "src\A.ts" matches
        // "src/a.ts".
        return repairableFiles is null
               || repairableFiles.Any(file => string.Equals(Normalize(file), Normalize(targetPath), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True for a project-relative path: no absolute root, no drive letter, no
    /// leading <c>..</c> escaping the workspace. A fix pass must never be able to
    /// point its writes outside the directory the generation agent was given.
    /// Interior <c>..</c> segments are evaluated as real filesystem paths: only an
    /// escape above the project root is rejected.
    /// </summary>
    internal static bool IsWithinWorkspace(string relativePath)
    {
        var normalized = relativePath.Replace('\\', '/').Trim();
        // A colon anywhere is rejected, which covers drive letters and any other rooted form
        // Path.IsPathRooted might miss on the current OS.
        if (normalized.Length == 0 ||
            Path.IsPathRooted(normalized) ||
            normalized.Contains(':'))
        {
            return false;
        }

        var depth = 0;
        foreach (var segment in normalized.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == "..")
            {
                // Depth counts the segments currently held below the root, so "a/../b" passes (1,
                // 0, 1) while "a/../../b" fails (1, 0, -1). The check runs segment by segment, so
                // a path that climbs above the root and comes back down, such as "../x/y", is
                // still rejected.
                if (--depth < 0) return false;
            }
            else if (segment != ".")
            {
                depth++;
            }
        }

        return true;
    }

    /// <summary>
    /// Example: " \src\a.ts" becomes "src/a.ts". Case is kept, and callers compare ignoring case.
    /// </summary>
    private static string Normalize(string path) => path.Trim().Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Runs a proposed package.json edit through <see cref="ScaffoldDependencyNormalizer"/>,
    /// together with the PostCSS config and main stylesheet found next to that manifest.
    /// Any other edit, or a normalization that yields nothing, is returned unchanged.
    /// </summary>
    private ScaffoldFileEdit NormalizePackageJsonEdit(string workspaceRoot, ScaffoldFileEdit edit)
    {
        if (!Normalize(edit.TargetPath).EndsWith("package.json", StringComparison.OrdinalIgnoreCase))
        {
            return edit;
        }

        try
        {
            var dir = Normalize(edit.TargetPath);
            var slash = dir.LastIndexOf('/');
            // "web/package.json" gives "web", and "package.json" gives empty, so companion files
            // are read from the manifest's own directory.
            dir = slash < 0 ? string.Empty : dir[..slash];

            string? On(string name) => _files.Read(workspaceRoot, string.IsNullOrEmpty(dir) ? name : dir + "/" + name);

            // A relative path read exactly the same way Read/Apply already
            // resolve them, so no second convention to get subtly different.
            var normalized = ScaffoldDependencyNormalizer.Normalize(
                edit.NewContent,
                On("postcss.config.js") ?? On("postcss.config.cjs") ?? On("postcss.config.mjs") ?? On("postcss.config.ts"),
                On("src/index.css") ?? On("src/styles.css") ?? On("src/main.css"));

            // Only NewContent changes, so the target path and every other field of the record are
            // kept.
            return normalized is null ? edit : edit with { NewContent = normalized };
        }
        catch
        {
            // Never let a normalization failure drop a genuine repair proposal: an unnormalized
            // edit is still exactly what the fixer proposed.
            return edit;
        }
    }

    /// <summary>
    /// Adds package names a failing check could not resolve, straight to the manifest
    /// of the working directory that check ran in — without asking the model.
    ///
    /// The names are taken from the checker's own diagnostic and paired with "latest".
    /// Each manifest/name pair is added at most once per run. Nothing is installed by
    /// this method itself; the next verify pass re-runs any check this just unblocked.
    /// </summary>
    private async Task<IReadOnlyList<string>> TryAddMissingDependenciesAsync(
        string workspaceRoot,
        ScaffoldVerificationReport report,
        IReadOnlyCollection<string> tracked,
        HashSet<string> alreadyAdded,
        Func<ScaffoldProgress, Task>? onProgress)
    {
        // The plan is recomputed from the tracked files, so a check's label maps to the working
        // directory it actually ran in.
        var planned = ScaffoldBuildPlanner.Plan(tracked);
        var edits = new List<ScaffoldFileEdit>();
        var done = new List<string>();
        var named = new List<string>();

        foreach (var failed in report.Checks.Where(c => c.Status == ScaffoldCheckStatus.Failed))
        {
            var missing = ExtractMissingModules(failed.Errors);
            if (missing.Count == 0)
            {
                continue;
            }

            var workingDirectory = planned.FirstOrDefault(c => string.Equals(c.Label, failed.Label, StringComparison.Ordinal))
                ?.RelativeWorkingDirectory ?? string.Empty;
            var manifestPath = string.IsNullOrEmpty(workingDirectory)
                ? "package.json"
                : workingDirectory.TrimEnd('/') + "/package.json";

            // A check with no manifest in its working directory is skipped. This never creates a
            // package.json.
            var current = _files.Read(workspaceRoot, manifestPath);
            if (current is null)
            {
                continue;
            }

            // The key is the manifest path plus the name, lowercased. HashSet.Add returns false
            // for a repeat, so each pair is offered at most once per run, even when
            // AddDependencies later skips it. Without this, a name that keeps resolving to nothing
            // would trigger another dependency round every time.
            var declarable = missing.Where(name => alreadyAdded.Add((Normalize(manifestPath) + "|" + name).ToLowerInvariant())).ToArray();
            if (declarable.Length == 0)
            {
                continue;
            }

            var updated = AddDependencies(current, declarable, out var added);
            if (added.Count == 0)
            {
                continue;
            }

            edits.Add(new ScaffoldFileEdit(manifestPath, updated));
            done.Add(Normalize(manifestPath));
            named.AddRange(added);
        }

        if (edits.Count == 0)
        {
            return Array.Empty<string>();
        }

        // All manifests are written in one Apply. Only files Apply reports as written are returned
        // as changed.
        var applied = _files.Apply(workspaceRoot, edits);
        if (applied.Count > 0 && onProgress is not null)
        {
            var names = string.Join(", ", named.Distinct(StringComparer.OrdinalIgnoreCase));
            await onProgress(ScaffoldProgress.Decision(
                    $"How to resolve the missing module{(named.Count == 1 ? string.Empty : "s")} {names}",
                    $"add {(named.Count == 1 ? "it" : "them")} to package.json and install",
                    "the import is a real, installable dependency — installing it is correct, rewriting the code that uses it is not"))
                .ConfigureAwait(false);
        }

        // The caller adds these to `tracked` and re-verifies checks they impact, and that
        // re-verify is what runs the install.
        return applied.Select(Normalize).ToList();
    }

    /// <summary>
    /// Every import/require target a check reported as missing that could plausibly be a
    /// real package name (not a relative path, not a node: builtin, not blank) —
    /// normalized down to the bare package name a manifest actually keys on, with any
    /// subpath trimmed (`react-native/Libraries/...` still needs `react-native`, not a
    /// nonexistent `react-native/Libraries` entry).
    /// </summary>
    private static IReadOnlyList<string> ExtractMissingModules(IReadOnlyList<string> errors)
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var error in errors)
        {
            foreach (Match match in MissingModuleRegex.Matches(error ?? string.Empty))
            {
                var name = NormalizePackageName(match.Groups[1].Value);
                if (name is not null && seen.Add(name))
                {
                    names.Add(name);
                }
            }
        }

        return names;
    }

    /// <summary>
    /// Reduces a specifier to the package name it belongs to. A relative or absolute
    /// path, a node: builtin, a '#imports' specifier (only resolvable against the
    /// project's own package.json) or a '~/...' alias is not a package name and is never
    /// a candidate. Every bare name reduces to its package name: scoped to its two
    /// segments, or its first segment otherwise.
    /// </summary>
    private static string? NormalizePackageName(string specifier)
    {
        var trimmed = specifier.Trim();
        if (trimmed.Length == 0 ||
            trimmed[0] == '.' ||
            trimmed[0] == '/' ||
            trimmed.StartsWith("node:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var parts = trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return null;
        }

        // "@scope" with no name segment (possible in a malformed diagnostic) names
        // no installable package at all, so it is rejected here rather than
        // installing a nonexistent package under that name.
        if (trimmed.StartsWith('@') && (parts.Length < 2 || parts[0].Length <= 1 || parts[1].Length == 0))
        {
            return null;
        }

        if (trimmed.StartsWith('#') || trimmed.StartsWith('~'))
        {
            return null;
        }

        // A scoped name keeps its first two segments and any other name keeps its first:
        // "@scope/pkg/sub" becomes "@scope/pkg", and "lodash/fp" becomes "lodash".
        var packageName = trimmed.StartsWith('@') ? parts[0] + "/" + parts[1] : parts[0];
        // A node core module is already "installed" for a consumer that imports it:
        // Node.js's own loader resolves the name before consulting any manifest,
        // and always wins over a same-named entry in it, so writing an entry for it
        // is never correct or useful.
        return NodeBuiltins.Contains(packageName) ? null : packageName;
    }

    /// <summary>
    /// Adds each name to <paramref name="manifestJson"/>'s "dependencies" object
    /// (creating it if absent), preserving every existing entry and the file's
    /// own trailing newline convention as best as JsonNode round-tripping can
    /// (it rewrites the whole document, so exact whitespace/ordering of untouched
    /// keys is not guaranteed, but nothing is lost).
    /// </summary>
    private static string AddDependencies(string manifestJson, IReadOnlyList<string> names, out List<string> added)
    {
        added = new List<string>();
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(manifestJson);
        }
        catch (JsonException)
        {
            // A manifest that cannot be parsed is returned unchanged with nothing added, so the
            // caller skips it.
            return manifestJson;
        }

        if (root is not JsonObject rootObject)
        {
            return manifestJson;
        }

        if (rootObject["dependencies"] is not JsonObject deps)
        {
            // A missing or non-object "dependencies" value is replaced with a new object.
            deps = new JsonObject();
            rootObject["dependencies"] = deps;
        }

        var devDeps = rootObject["devDependencies"] as JsonObject;
        foreach (var name in names)
        {
            // A package already in devDependencies is not duplicated into dependencies.
            if (deps.ContainsKey(name) || devDeps?.ContainsKey(name) == true)
            {
                continue;
            }

            deps[name] = "latest";
            added.Add(name);
        }

        // When nothing was added, the original text is returned untouched, so no round trip
        // reformats a manifest for no change.
        return added.Count == 0
            ? manifestJson
            : rootObject.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}
