/*
 * Drives one scaffold run from an objective to a built and started app. RunAsync loads the run's
 * inputs into a RunScope and picks modules, platform and starter. It then composes the entity
 * schema, plans the stages and runs them in order through a StageScope that owns the generation
 * pipeline. After the stages come the backstops, the whole-app build, a run check and Android
 * packaging. RunScope carries the shared file list and passes every progress event through the
 * journal before the caller sees it. StageScope adds per-stage state: completion signals, halted
 * halves and file owners. Resume state is saved as stages finish and cleared only at the end of a
 * run.
 */
using System.Collections.Concurrent;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Interjection;
using GarneTo.Api.Core.Agent.Recovery.Templates;
using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// The run itself: choose the modules and the starter, plan the stages, run them one by one,
/// apply the backstops, build and repair the whole app, and start it to check that it runs.
/// </summary>
public sealed partial class IncrementalScaffoldRunner
{
    public async Task<IncrementalScaffoldReport> RunAsync(
        string workspaceRoot,
        string objective,
        Func<ScaffoldProgress, Task> report,
        CancellationToken cancellationToken = default,
        string? appDepth = null,
        string? templateId = null,
        string? designDocument = null,
        IReadOnlyList<string>? documentFolders = null,
        bool frontendOnly = false,
        string? taskId = null,
        string? sessionId = null,
        Func<AgentStreamEvent, Task>? onInterjectionStream = null)
    {
        // The journal is disposed whenever RunAsync returns or throws. Every progress event of the
        // run is recorded in it through RunScope.ReportAsync.
        using var journal = ScaffoldRunJournal.Open(workspaceRoot, objective, appDepth ?? string.Empty, _logger);
        var run = new RunScope(this, journal, report)
        {
            workspaceRoot = workspaceRoot,
            objective = objective,
            designDocument = designDocument,
            documentFolders = documentFolders,
            taskId = taskId,
            sessionId = sessionId,
            onInterjectionStream = onInterjectionStream,
            cancellationToken = cancellationToken,
        };

        // Module selection decides which halves exist, and that choice steers the frontend-only
        // flag, the starter choice, the schema and the backend backstops below.
        var modules = await _moduleSelector.SelectAsync(objective, appDepth ?? string.Empty, cancellationToken, designDocument).ConfigureAwait(false);
        // The caller's flag wins. Otherwise, a selection with a frontend and no backend also makes
        // the run frontend-only.
        run.frontendOnly = frontendOnly || (modules.Frontend && !modules.Backend);

        // A design document is built from scratch; otherwise a starter template lays the base, with
        // the platform's packaging module on top when the platform asks for one.
        var platform = await _platformSelector.SelectAsync(objective, cancellationToken).ConfigureAwait(false);
        string? platformModule = null;
        ScaffoldTemplateApplyResult? applied = null;
        // No starter is applied when GeneratesFromScratchForDesign holds or no template service is
        // registered. In that case applied stays null, and later steps get an empty entity list
        // and no template context.
        if (!GeneratesFromScratchForDesign(designDocument) && _templateService is not null)
        {
            // A backend-only app with no design starts from the backend starter.
            var requested = UsesBackendStarterTemplate(modules.Backend && !modules.Frontend, designDocument)
                ? templateId ?? BackendOnlyTemplateId
                : templateId;
            var choice = await SelectTemplateAsync(objective, requested, appDepth, cancellationToken).ConfigureAwait(false);
            if (choice.Template is not null)
            {
                // Runs before the platform module is resolved and the template applied, and only
                // when a remote sync is registered.
                if (_templateRemoteSync is not null)
                {
                    await _templateRemoteSync.EnsureAvailableAsync(choice.Template.Manifest.Id, cancellationToken).ConfigureAwait(false);
                }

                platformModule = ResolvePlatformModule(platform, choice.Template.Manifest);
                applied = await ApplyTemplateAsync(run, choice.Template, platformModule, cancellationToken).ConfigureAwait(false);
            }
        }

        // The platform module is reported only when a starter was actually applied, since it is
        // laid down with that starter.
        await ReportPlatformDecisionAsync(platform, applied is null ? null : platformModule, run.ReportAsync).ConfigureAwait(false);

        ScaffoldEntitySchema? schema = null;
        if (_schemaComposer is not null && modules.Backend)
        {
            // The domain entities the starter already has are passed in; without a starter the
            // list is empty.
            schema = await _schemaComposer.ComposeAsync(objective, applied?.DomainEntities ?? Array.Empty<string>(), cancellationToken).ConfigureAwait(false);
        }

        // An empty schema is treated as none, so the stages receive no schema text.
        run.entitySchema = schema is { IsEmpty: false } ? schema.Render() : null;
        // Feature stages past the cap are left out of the plan.
        var features = 0;
        // ToArray runs the filter exactly once, so the captured counter counts each feature stage
        // once. Non-feature stages that come after the cap are kept.
        run.stages = _planner.Plan(objective, appDepth, modules)
            .Where(stage => !stage.IsFeature || ++features <= MaxFeatureStages)
            .ToArray();
        var planSteps = _planComposer is null
            ? null
            : await _planComposer.ComposeAsync(objective, cancellationToken, designDocument).ConfigureAwait(false);
        // The composed plan is shown when it has steps; otherwise the stage list itself is shown
        // as the plan.
        await run.ReportAsync(ScaffoldProgress.Plan(
            "Here's how I'll build it",
            planSteps is { Count: > 0 }
                ? planSteps
                : run.stages.Select(stage => new ScaffoldPlanStep(stage.Name, stage.Intent, stage.Component)).ToArray())).ConfigureAwait(false);

        // A paused run of the same objective resumes at the stage it stopped before.
        var resume = string.IsNullOrWhiteSpace(sessionId) ? null : _runResumeStateStore.TryGet(sessionId, workspaceRoot);
        // The count is clamped to the current plan. A saved count of 7 against a 5-stage plan
        // starts at index 5 and runs no stage, and a negative count starts at 0.
        var firstStage = resume is { Phase: "scaffold" } && string.Equals(resume.Objective, objective, StringComparison.Ordinal)
            ? Math.Clamp(resume.CompletedScaffoldStages ?? 0, 0, run.stages.Count)
            : 0;
        if (firstStage > 0)
        {
            // Files written by the stopped run are not in created yet, so the workspace listing
            // brings them in, skipping paths already there without regard to case.
            run.created.AddRange(ListWorkspaceFiles(workspaceRoot).Where(path => !run.created.Contains(path, StringComparer.OrdinalIgnoreCase)));
        }

        // The pipeline is disposed when this block ends, before the backstops run.
        await using (var pipeline = new ScaffoldGenerationPipeline<PreparedGeneration>(cancellationToken, _logger))
        {
            var scope = new StageScope(run, pipeline, schema?.Endpoints);
            for (var index = 0; index < firstStage; index++)
            {
                // Stages skipped on resume are marked as written, so anything awaiting their
                // writes does not wait forever.
                scope.writtenThrough[index].TrySetResult();
            }

            for (var index = firstStage; index < run.stages.Count; index++)
            {
                // Stages run one at a time in plan order; each must finish here before the next
                // one starts.
                await scope.RunStageAsync(index).ConfigureAwait(false);
            }
        }

        // Backstops run once, after every stage, on the full file list.
        await ApplyBackstopsAsync(run, applied, modules.Backend).ConfigureAwait(false);

        await run.ReportAsync(ScaffoldProgress.Build("Every part is written — building the whole app from a clean state.")).ConfigureAwait(false);
        // The build report is also handed to the run check and the Android packaging below.
        var finalBuild = await BuildWholeAppAsync(run).ConfigureAwait(false);
        await run.ReportAsync(ScaffoldProgress.Verified(finalBuild.Verification, finalBuild.Summarize())).ConfigureAwait(false);

        // The run check gets the final build and the schema's endpoints, or no endpoints when no
        // schema was composed.
        var runCheck = await RunAndRepairAsync(workspaceRoot, run.created, finalBuild, schema?.Endpoints ?? Array.Empty<ScaffoldApiEndpoint>(), run.ReportAsync, cancellationToken).ConfigureAwait(false);
        await PackageForAndroidAsync(workspaceRoot, applied, finalBuild, run.ReportAsync, cancellationToken).ConfigureAwait(false);

        journal.RecordCompletion(run.created, run.stageResults);
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            // Resume state is cleared only here. A run that throws or is cancelled before this
            // point keeps its saved state for the next attempt.
            _runResumeStateStore.Clear(sessionId, workspaceRoot);
        }

        // The report lists each path once, compared without case.
        return new IncrementalScaffoldReport(run.created.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), run.stageResults.ToArray(), finalBuild, runCheck, schema?.Authentication);
    }

    private async Task<ScaffoldTemplateApplyResult?> ApplyTemplateAsync(RunScope run, ScaffoldTemplate template, string? platformModule, CancellationToken cancellationToken)
    {
        try
        {
            // The workspace folder's name becomes the app name; a root ending in "shop" gives
            // "shop".
            var appName = new DirectoryInfo(run.workspaceRoot).Name;
            // The platform module, if any, is applied together with the starter as its only extra
            // module.
            var applied = await _templateService!.ApplyAsync(
                template,
                run.workspaceRoot,
                appName,
                cancellationToken,
                platformModule is null ? null : [new ScaffoldModuleRef(platformModule)]).ConfigureAwait(false);
            await run.ReportAsync(ScaffoldProgress.Decision(
                "Which starter to build on",
                applied.DisplayName,
                "it already builds and runs, so every stage adds the app's own parts to a working base")).ConfigureAwait(false);
            // Each copied file joins created once, compared without case.
            foreach (var path in applied.CopiedFiles.Select(NormalizePath))
            {
                if (!run.created.Contains(path, StringComparer.OrdinalIgnoreCase))
                {
                    run.created.Add(path);
                }
            }

            // The folder list holds the parent folder of each copied file. "src/app/main.ts" gives
            // "src/app", while a root-level file adds no folder.
            run.templateContext = new ScaffoldTemplateContext(
                applied.TemplateId,
                applied.ComponentInventory,
                applied.CopiedFiles.Select(NormalizePath)
                    .Select(path => path.Contains('/') ? path[..path.LastIndexOf('/')] : string.Empty)
                    .Where(folder => folder.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                applied.Scope,
                applied.AppliedModules.Select(module => module.Id).ToArray(),
                applied.DomainEntities,
                applied.ExistingPages,
                applied.ExistingRoutes,
                applied.DataAccess,
                applied.DevStack,
                applied.BuildRules);
            return applied;
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through, so a stopped run is not reported as a starter that
            // failed.
            throw;
        }
        catch (Exception ex)
        {
            // A starter that cannot be laid down is not fatal: the stages then build from scratch.
            _logger?.LogWarning(ex, "Scaffold template {Template} could not be applied; building from scratch.", template.Manifest.Id);
            await run.ReportAsync(ScaffoldProgress.Note("The starter for this app could not be set up, so I'm building it from scratch.")).ConfigureAwait(false);
            // Returning null makes the rest of the run behave as if no starter was chosen.
            return null;
        }
    }

    /// <summary>
    /// The deterministic clean-ups a generated tree needs before its whole build: scripts and
    /// versions that fail on a fresh machine, unused files, a backend that would not start.
    /// </summary>
    private async Task ApplyBackstopsAsync(RunScope run, ScaffoldTemplateApplyResult? applied, bool hasBackend)
    {
        // Each clean-up runs in turn on the same workspace and the shared created list, so later
        // steps see what earlier ones changed.
        var root = run.workspaceRoot;
        await SanitizePackageScriptsAsync(root, run.created, run.ReportAsync).ConfigureAwait(false);
        await SanitizeDependencyVersionsAsync(root, run.created, run.ReportAsync).ConfigureAwait(false);
        await WireOrphanStylesheetsAsync(root, run.created, run.ReportAsync).ConfigureAwait(false);
        await PruneOrphanSourceFilesAsync(root, run.created, run.ReportAsync,
            applied?.AppliedModules.Select(module => module.Id).ToArray()).ConfigureAwait(false);
        await EnsurePagesAreReachableAsync(root, run.created, run.ReportAsync, run.cancellationToken).ConfigureAwait(false);
        // The backend clean-ups are skipped for a frontend-only run, even when a backend module
        // was selected.
        if (hasBackend && !run.frontendOnly)
        {
            await EnforceCompletenessAsync(root, run.created, run.entitySchema, run.ReportAsync, run.cancellationToken).ConfigureAwait(false);
            await EnsureDatabaseRunnableAsync(root, run.created, run.ReportAsync).ConfigureAwait(false);
            await SanitizeSchemaCreationAsync(root, run.created, run.ReportAsync).ConfigureAwait(false);
            await SanitizeHealthchecksAsync(root, run.created, run.ReportAsync).ConfigureAwait(false);
        }

        // These last two steps run for every app, whatever its halves.
        await EnsureSolutionReferencesExistAsync(root, run.created, run.ReportAsync).ConfigureAwait(false);
        await SanitizeTsconfigStrictnessAsync(root, run.ReportAsync).ConfigureAwait(false);
    }

    /// <summary>
    /// The whole app's build, through the staged pipeline when it is on. A build still failing
    /// after its budget gets one escalated run at the root cause.
    /// </summary>
    private async Task<ScaffoldRepairReport> BuildWholeAppAsync(RunScope run)
    {
        // The staged verification's result is converted to a repair report, so both paths hand
        // back the same shape.
        var finalBuild = _pipelineEnabled
            ? (await _verification.RunAsync(run.workspaceRoot, run.created, BackendBuildRepairAttempts, run.cancellationToken, run.ReportAsync).ConfigureAwait(false)).ToRepairReport()
            : await _repair.VerifyAndRepairAsync(run.workspaceRoot, run.created, BackendBuildRepairAttempts, run.cancellationToken, run.ReportAsync).ConfigureAwait(false);
        if (finalBuild.Verification.AnyFailed)
        {
            await run.ReportAsync(ScaffoldProgress.Build("The app still does not build — giving the repair a longer run at the root cause.")).ConfigureAwait(false);
            // The escalated pass always goes through the repair service, whichever path ran first.
            var escalated = await _repair.VerifyAndRepairAsync(run.workspaceRoot, run.created, EscalatedBuildRepairAttempts, run.cancellationToken, run.ReportAsync).ConfigureAwait(false);
            // The escalated report replaces the first, but the attempts add up: 3 first-pass
            // attempts plus 5 escalated ones are reported as 8.
            finalBuild = escalated with { RepairAttempts = finalBuild.RepairAttempts + escalated.RepairAttempts };
        }

        // Files the repair touched join created, so the run check and the final report include
        // them.
        foreach (var path in finalBuild.RepairedFiles.Select(NormalizePath))
        {
            if (!run.created.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                run.created.Add(path);
            }
        }

        return finalBuild;
    }

    /// <summary>
    /// The .NET SDK versions this machine has (`dotnet --list-sdks`), read once per process; empty
    /// when dotnet is missing or does not answer.
    /// </summary>
    private static IReadOnlyList<string> InstalledDotNetSdks()
    {
        // A cached list, even an empty one, is returned without starting dotnet again.
        if (_installedDotNetSdks is not null)
        {
            return _installedDotNetSdks;
        }

        var versions = new List<string>();
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet", "--list-sdks")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
            if (process is not null)
            {
                // Output is read asynchronously before waiting, so a full output pipe cannot keep
                // the process from exiting.
                var output = process.StandardOutput.ReadToEndAsync();
                // Allows 10 seconds for dotnet to exit and 1 more for its output; if either runs
                // out, the list stays empty.
                if (process.WaitForExit(10_000) && output.Wait(1_000))
                {
                    // Each line has the form "X.Y.Z [sdk folder]", and only the text before the
                    // first space is kept.
                    versions.AddRange(output.Result
                        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(line => line.Split(' ')[0]));
                }
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No dotnet on this machine: no SDK to name.
        }

        // Whatever was gathered is cached, including an empty list, so a failed read is not
        // retried.
        return _installedDotNetSdks = versions;
    }

    private static IEnumerable<string> ListWorkspaceFiles(string workspaceRoot)
    {
        // A missing root yields no files rather than an exception.
        if (!Directory.Exists(workspaceRoot))
        {
            return Array.Empty<string>();
        }

        var rootFull = Path.GetFullPath(workspaceRoot);
        // Paths come back relative and with forward slashes. A file with any folder segment in
        // DependencyScanExcludedDirs, matched without case, is left out.
        return Directory.EnumerateFiles(rootFull, "*", SearchOption.AllDirectories)
            .Select(full => Path.GetRelativePath(rootFull, full).Replace('\\', '/'))
            .Where(path => !path.Split('/').Any(segment => DependencyScanExcludedDirs.Contains(segment, StringComparer.OrdinalIgnoreCase)))
            .ToArray();
    }

    /// <summary>What one run holds while its stages execute.</summary>
    private sealed class RunScope
    {
        private readonly ScaffoldRunJournal _journal;
        private readonly Func<ScaffoldProgress, Task> _report;

        public RunScope(IncrementalScaffoldRunner runner, ScaffoldRunJournal journal, Func<ScaffoldProgress, Task> report)
        {
            this.runner = runner;
            _journal = journal;
            _report = report;
        }

        internal readonly IncrementalScaffoldRunner runner;
        internal string workspaceRoot = string.Empty;
        internal string objective = string.Empty;
        internal string? designDocument;
        internal IReadOnlyList<string>? documentFolders;
        internal string? entitySchema;
        internal ScaffoldTemplateContext? templateContext;
        internal string? taskId;
        internal string? sessionId;
        internal Func<AgentStreamEvent, Task>? onInterjectionStream;
        internal CancellationToken cancellationToken;
        internal bool frontendOnly;
        internal bool previewSignaled;
        internal IReadOnlyList<ScaffoldStage> stages = Array.Empty<ScaffoldStage>();
        /// <summary>
        /// Files the run has written or taken over, as workspace-relative paths; each addition
        /// first checks for an existing entry without case.
        /// </summary>
        internal readonly List<string> created = new();
        internal readonly List<ScaffoldStageResult> stageResults = new();
        // The step a progress event belongs to, when the event does not name one itself.
        internal readonly AsyncLocal<int?> currentStep = new();

        internal async Task ReportAsync(ScaffoldProgress progress)
        {
            // An event that already names a step keeps it. Otherwise the step of the current async
            // flow is stamped on, together with the plan's stage count.
            if (progress.StepNumber is null && currentStep.Value is { } step)
            {
                progress = progress with { StepNumber = step, StepCount = stages.Count };
            }

            // The event is recorded in the journal before the caller's callback runs, so it is
            // kept even if that callback throws.
            _journal.Record(progress);
            await _report(progress).ConfigureAwait(false);
        }

        /// <summary>Generates one stage, keeping the progress it reported to replay in stage order.</summary>
        internal async Task<PreparedGeneration> GenerateStageAsync(ScaffoldStageRequest request, CancellationToken token)
        {
            var progress = new List<ScaffoldProgress>();
            var edits = await runner.GenerateStageEditsWithRetryAsync(
                request,
                item =>
                {
                    // The lock guards the list in case the generator reports from more than one
                    // thread.
                    lock (progress)
                    {
                        progress.Add(item);
                    }

                    return Task.CompletedTask;
                },
                token).ConfigureAwait(false);
            // The buffered progress travels with the edits instead of reaching the caller now.
            return new PreparedGeneration(edits, progress);
        }

        /// <summary>A read-ahead of the next stage, run while the current stage is still repairing.</summary>
        internal Task<PreparedGeneration> PrefetchStageAsync(ScaffoldStageRequest request, CancellationToken token)
        {
            // This differs from GenerateStageAsync only by the log line that marks it as
            // read-ahead.
            runner._logger?.LogInformation("Generating scaffold stage '{Stage}' ahead of time.", request.Stage.Name);
            return GenerateStageAsync(request, token);
        }

        /// <summary>
        /// Pairs a path with its current text on disk.
        /// </summary>
        internal (string, string) ReadBaselineEntry(string path) => (path, runner._files.Read(workspaceRoot, path)!);

        internal string? ReadOnDisk(string path) => runner._files.Read(workspaceRoot, path);

        /// <summary>Records how far the run got, so a stopped run resumes after the last finished stage.</summary>
        internal void MarkStagesCompleted(int completed)
        {
            // Without a session there is no key for resume state, so nothing is saved.
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return;
            }

            // Phase "scaffold" and the objective are what RunAsync matches on resume. The
            // completed count becomes the first stage index, so 3 resumes at the fourth stage.
            runner._runResumeStateStore.Save(new RunResumeState
            {
                SessionId = sessionId,
                WorkspaceRoot = workspaceRoot,
                Phase = "scaffold",
                Objective = objective,
                CompletedScaffoldStages = completed,
            });
        }
    }

    /// <summary>The state the stages share: which halves build, which are halted, who wrote what.</summary>
    private sealed partial class StageScope
    {
        public StageScope(
            RunScope run,
            ScaffoldGenerationPipeline<PreparedGeneration> generationPipeline,
            IReadOnlyList<ScaffoldApiEndpoint>? contractEndpoints)
        {
            this.run = run;
            this.generationPipeline = generationPipeline;
            this.contractEndpoints = contractEndpoints;
            // One signal per stage, created unset. RunContinuationsAsynchronously keeps awaiting
            // code from running inline on the thread that sets the signal.
            writtenThrough = run.stages.Select(_ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).ToArray();
            // Stays -1 when the plan has no backend stage; otherwise the loop leaves it at the
            // highest backend stage index.
            lastBackendStage = -1;
            for (var index = 0; index < run.stages.Count; index++)
            {
                if (run.stages[index].Component == ScaffoldStageComponent.Backend)
                {
                    lastBackendStage = index;
                }
            }

            // With a feature stage in the plan, the preview waits for a real feature rather than
            // opening on the bare shell.
            previewWaitsForAFeature = run.stages.Any(stage => stage.IsFeature);
        }

        private readonly RunScope run;
        private readonly ScaffoldGenerationPipeline<PreparedGeneration> generationPipeline;
        private readonly IReadOnlyList<ScaffoldApiEndpoint>? contractEndpoints;
        internal readonly TaskCompletionSource[] writtenThrough;
        private readonly int lastBackendStage;
        private readonly bool previewWaitsForAFeature;
        /// <summary>
        /// Maps a halted half to its reason. HaltReasonFor prefers the half's own reason and falls
        /// back to the Shared entry, so with both halted the half's own reason is given.
        /// </summary>
        private readonly ConcurrentDictionary<ScaffoldStageComponent, string> haltedHalves = new();
        /// <summary>
        /// Maps a path to the zero-based index of the stage that last wrote it. OriginsFrom adds
        /// one to each index, so a file last written at index 2 and repaired during index 4 reports
        /// stage 3 repaired in stage 5. A file with no recorded writer reports none.
        /// </summary>
        private readonly Dictionary<string, int> fileOwners = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<ScaffoldStage> joinsDeclinedForTheApi = new();
        private bool frontendCompiled;
        private bool backendCompiled;
        private bool backendApiVerified;

        private ScaffoldStageRequest RequestFor(int index)
        {
            var stage = run.stages[index];
            // Each request takes a ToArray snapshot of created, so files added later do not change
            // a request that was already built, such as a prefetched one.
            return new ScaffoldStageRequest(
                run.objective,
                stage,
                run.runner.ReadContext(run.workspaceRoot, run.created, null, stage.Component, stage.Kind),
                run.created.ToArray(),
                run.templateContext,
                run.entitySchema,
                run.frontendOnly,
                stage.Component,
                run.designDocument,
                run.documentFolders,
                InstalledDotNetSdks());
        }

        /// <summary>Why a feature of this half must wait: its half, or the code both share, does not build.</summary>
        private string? HaltReasonFor(ScaffoldStageComponent component)
            => haltedHalves.TryGetValue(component, out var reason) ? reason
                : haltedHalves.TryGetValue(ScaffoldStageComponent.Shared, out var shared) ? shared
                : null;

        /// <summary>The repaired files, each traced to the stage that last wrote it.</summary>
        private IEnumerable<ScaffoldRepairOrigin> OriginsFrom(ScaffoldRepairReport report, int index)
            => report.RepairedFiles
                .Select(NormalizePath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(path => new ScaffoldRepairOrigin(
                    path,
                    fileOwners.TryGetValue(path, out var owner) ? owner + 1 : null,
                    index + 1));
    }
}
