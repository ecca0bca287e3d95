/*
 * Runs one stage of the incremental scaffold. It drains user interjections, gets the stage's
 * generated edits (possibly prefetched by the generation pipeline) and writes them in stage order.
 * It then verifies and repairs them at build checkpoints and records a ScaffoldStageResult in
 * run.stageResults. State that spans stages lives on the scope (frontendCompiled, backendCompiled,
 * backendApiVerified, haltedHalves, fileOwners, joinsDeclinedForTheApi), and each stage's
 * decisions read what earlier stages left there. Generation may overlap, but writing is serialized
 * through writtenThrough, which each stage completes in its finally block whether it wrote,
 * skipped or threw. Refinement and Join stages capture the prior frontend before writing and put
 * it back if the change does not compile or reshapes the app.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Diagnostics;
using GarneTo.Api.Core.Agent.Interjection;
using GarneTo.Api.Core.Agent.Planning;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Lays down a generated architecture one layer at a time, and verifies the half that can be
/// verified — building a frontend before the backend has a single endpoint, and finding out the
/// API cannot start before a caller is pointed at it.
/// </summary>
public sealed partial class IncrementalScaffoldRunner
{
    private sealed partial class StageScope
    {
        /// <summary>
        /// Runs the stage at zero-based index, reported to the user as step index + 1. Every early
        /// return still ends with outcome "done". Only an exception, including a pause or a
        /// cancellation, turns the outcome into "stopped".
        /// </summary>
        internal async Task RunStageAsync(int index)
        {
            // Saves the step value held before this stage so the finally block can put it back
            // once the stage ends, whatever path it takes.
            int? previousStep = this.run.currentStep.Value;
            this.run.currentStep.Value = index + 1;
            string outcome = "done";
            // Collects repair origins from both the stage-output check and the build checkpoint;
            // they are deduplicated only when the final result is recorded.
            List<ScaffoldRepairOrigin> repairOrigins = new List<ScaffoldRepairOrigin>();
            try
            {
                try
                {
                    await this.run.ReportAsync(ScaffoldProgress.Lifecycle(index + 1, "running"));
                    // Cancellation is checked after the "running" report and before any
                    // interjection draining or generation, so a cancelled run writes nothing for
                    // this stage.
                    this.run.cancellationToken.ThrowIfCancellationRequested();
                    // Interjections are only drained between stages. The first stage has nothing
                    // before it, and there is nowhere to drain to without a task id. The messages
                    // are classified by the default provider, with the stage's work not yet settled.
                    if (!string.IsNullOrWhiteSpace(this.run.taskId) && index > 0)
                    {
                        InterjectionHandlingResult interjectionHandlingResult = await this.run.runner._interjectionCoordinator.DrainAsync(this.run.taskId, this.run.objective, false, null, this.run.onInterjectionStream, this.run.cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                        // A stop request pauses the run rather than failing it. The resume state
                        // records index as the number of completed stages, because stages 0 to
                        // index-1 are done and this one has not written anything yet. The
                        // exception passes through the catch below, so the lifecycle reports
                        // "stopped".
                        if (interjectionHandlingResult.StopRequested)
                        {
                            this.run.runner._runResumeStateStore.Save(new RunResumeState
                            {
                                SessionId = this.run.sessionId ?? string.Empty,
                                WorkspaceRoot = this.run.workspaceRoot,
                                Phase = "scaffold",
                                Objective = this.run.objective,
                                CompletedScaffoldStages = index,
                                PendingNotes = interjectionHandlingResult.Notes
                            });
                            throw new ScaffoldPausedException(interjectionHandlingResult.StopAcknowledgement ?? string.Empty);
                        }
                    }
                    ScaffoldStage scaffoldStage = this.run.stages[index];
                    // A refinement only polishes a frontend that passed its checkpoint. Otherwise
                    // the stage is recorded with no files and a reason, and the failing files stay
                    // as they are for build repair.
                    if (scaffoldStage.Kind == ScaffoldStageKind.Refinement && !this.frontendCompiled)
                    {
                        await this.run.ReportAsync(ScaffoldProgress.Decision("Whether to polish an unverified frontend", "keep the current files for focused build repair", "the frontend had not passed its build checkpoint, so visual refinement was skipped")).ConfigureAwait(continueOnCapturedContext: false);
                        this.run.stageResults.Add(new ScaffoldStageResult(scaffoldStage.Name, Array.Empty<string>(), null, "the frontend had not passed its build checkpoint, so visual refinement was skipped"));
                        return;
                    }
                    if (scaffoldStage.Kind == ScaffoldStageKind.Join)
                    {
                        // With contract endpoints, the backend counts as ready only if its API was
                        // started and answered. Without endpoints, a passing backend compile is
                        // enough.
                        bool backendVerified = ((this.contractEndpoints != null && this.contractEndpoints.Count > 0) ? this.backendApiVerified : this.backendCompiled);
                        // A Join needs a building frontend, so an earlier frontend failure gets
                        // one more bounded repair (3 attempts) over the frontend files before the
                        // decision.
                        if (!this.frontendCompiled)
                        {
                            ScaffoldRepairReport frontendReport = await this.run.runner._repair.VerifyAndRepairAsync(this.run.workspaceRoot, IncrementalScaffoldRunner.ScopeToHalf(this.run.created, ScaffoldStageComponent.Frontend, ScaffoldStageKind.Domain), 3, this.run.cancellationToken, this.run.ReportAsync).ConfigureAwait(continueOnCapturedContext: false);
                            this.frontendCompiled = frontendReport.Verification.AllPassed;
                        }
                        // The API is retried once, and only when there are endpoints to call. With
                        // no endpoints and a failed backend compile, backendVerified stays false
                        // and the Join is declined without a retry.
                        if (!backendVerified && this.contractEndpoints != null && this.contractEndpoints.Count > 0)
                        {
                            await this.run.ReportAsync(ScaffoldProgress.Build("The API was not ready at its first checkpoint — checking it once more before I leave the screens on sample data."));
                            ScaffoldRunReport apiRun = await this.run.runner.RunAndRepairAsync(this.run.workspaceRoot, this.run.created, null, this.contractEndpoints, this.run.ReportAsync, this.run.cancellationToken, BackendApiRepairAttempts).ConfigureAwait(continueOnCapturedContext: false);
                            this.backendApiVerified = apiRun?.Succeeded ?? false;
                            backendVerified = this.backendApiVerified;
                        }
                        // Declining leaves the screens on sample data. The stage goes into
                        // joinsDeclinedForTheApi only when the frontend builds, that is, when the
                        // API alone blocked the wiring.
                        if (!this.frontendCompiled || !backendVerified)
                        {
                            await this.run.ReportAsync(ScaffoldProgress.Decision("Whether to connect the app to its API", "leave the screens on their sample data for now", this.frontendCompiled ? "the API did not come up, and pointing working screens at one that cannot answer would break an app that currently runs" : "the app itself is not building yet — connecting it to an API would not make it work, and would make the failure harder to read")).ConfigureAwait(continueOnCapturedContext: false);
                            this.run.stageResults.Add(new ScaffoldStageResult(scaffoldStage.Name, Array.Empty<string>(), null, this.frontendCompiled ? "the API could not be verified, and pointing working screens at one that cannot answer would break an app that runs" : "the app itself was not building yet"));
                            if (this.frontendCompiled)
                            {
                                this.joinsDeclinedForTheApi.Add(scaffoldStage);
                            }
                            return;
                        }
                    }

                    // The header shown to the user depends on whether the design document is
                    // generated from scratch, and the step number and count are attached to it.
                    bool generatesFromScratchForDesign = IncrementalScaffoldRunner.GeneratesFromScratchForDesign(this.run.designDocument);
                    await this.run.ReportAsync(ScaffoldProgress.Stage(IncrementalScaffoldRunner.BuildDesignPointHeader(this.run.stages, index, generatesFromScratchForDesign)) with
                    {
                        StepNumber = index + 1,
                        StepCount = this.run.stages.Count
                    });
                    // The pipeline may already hold this stage's edits from a prefetch started by
                    // the previous stage. Either way, the progress it buffered is replayed here in
                    // order before anything is written.
                    PreparedGeneration result = await this.generationPipeline.GetAsync(index, this.RequestFor(index), this.run.GenerateStageAsync).ConfigureAwait(continueOnCapturedContext: false);
                    foreach (ScaffoldProgress item in result.Progress)
                    {
                        await this.run.ReportAsync(item).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    ScaffoldFileEdit[] edits = result.Edits;
                    // Generation may overlap earlier stages, but writes must not. This waits until
                    // the previous stage has fully finished, which also means its checkpoint has
                    // already updated haltedHalves before the halt check below reads it.
                    if (index > 0)
                    {
                        await this.writtenThrough[index - 1].Task.ConfigureAwait(continueOnCapturedContext: false);
                    }

                    // Only feature stages are checked against a halted half; any other stage
                    // proceeds even while its half does not build.
                    string haltReason = scaffoldStage.IsFeature ? this.HaltReasonFor(scaffoldStage.Component) : null;
                    if (haltReason != null)
                    {
                        await this.run.ReportAsync(ScaffoldProgress.Decision("Whether to add " + scaffoldStage.Name.ToLowerInvariant() + " while the app does not build", "leave it out and keep the build failure as the one thing to fix", haltReason)).ConfigureAwait(continueOnCapturedContext: false);
                        this.run.stageResults.Add(new ScaffoldStageResult(scaffoldStage.Name, Array.Empty<string>(), null, haltReason));
                        return;
                    }

                    // An empty generation records a result with no files and returns normally, so
                    // the run moves on to later stages instead of failing.
                    if (edits.Length == 0)
                    {
                        this.run.runner._logger?.LogWarning("Incremental scaffold stage '{Stage}' produced no files (after retry).", scaffoldStage.Name);
                        await this.run.ReportAsync(ScaffoldProgress.Note("Could not generate " + scaffoldStage.Name + "."));
                        this.run.stageResults.Add(new ScaffoldStageResult(scaffoldStage.Name, Array.Empty<string>(), null, null));
                        return;
                    }

                    // When only the frontend is being built, server files are dropped. Example: 5
                    // edits of which 2 are server files leave 3 kept, with dropped = 2. The user
                    // sees a decision only when the whole run is frontend-only; otherwise the drop
                    // is only logged.
                    if (IncrementalScaffoldRunner.BuildsFrontendOnly(this.run.frontendOnly, scaffoldStage.Component, scaffoldStage.Kind))
                    {
                        ScaffoldFileEdit[] kept = edits.Where(edit => !IncrementalScaffoldRunner.IsBackendServerFile(edit.TargetPath)).ToArray();
                        int dropped = edits.Length - kept.Length;
                        if (dropped > 0)
                        {
                            this.run.runner._logger?.LogInformation("Frontend-only scaffold dropped {Dropped} backend file(s) the model emitted in stage '{Stage}'.", dropped, scaffoldStage.Name);
                            if (this.run.frontendOnly)
                            {
                                await this.run.ReportAsync(ScaffoldProgress.Decision($"What to do with {dropped} server file(s) {scaffoldStage.Name} produced for a frontend-only app", "leave them out", "this app was requested as a frontend-only prototype with sample data, so it has nothing to run a server. Shipping these would leave the screens calling an API the preview cannot start."));
                            }
                            edits = kept;
                        }
                    }
                    // Checked again because the filter above can remove every edit a stage
                    // produced.
                    if (edits.Length == 0)
                    {
                        this.run.runner._logger?.LogWarning("Incremental scaffold stage '{Stage}' produced only files this app cannot use.", scaffoldStage.Name);
                        await this.run.ReportAsync(ScaffoldProgress.Note(scaffoldStage.Name + " produced only server-side files, which a frontend-only app cannot use — so nothing from that step made it into the app."));
                        this.run.stageResults.Add(new ScaffoldStageResult(scaffoldStage.Name, Array.Empty<string>(), null, null));
                        return;
                    }

                    // Paths are normalized against the files already created and then passed
                    // through NextClientDirectiveGuard. This happens before any snapshot
                    // comparison or write, so all later steps see the final target paths.
                    IReadOnlyList<ScaffoldFileEdit> staged = ScaffoldPathNormalizer.Normalize(this.run.created, edits);
                    staged = NextClientDirectiveGuard.Apply(this.run.workspaceRoot, staged, this.run.runner._logger);
                    // For a refinement, the current frontend files and the current set of prunable
                    // orphans are captured before writing. The checkpoint can then restore the
                    // exact files and tell which orphans the refinement itself introduced.
                    var refinementBaseline = ((scaffoldStage.Kind == ScaffoldStageKind.Refinement) ? this.run.runner.SnapshotHalf(this.run.workspaceRoot, this.run.created, ScaffoldStageComponent.Frontend) : null);
                    var refinementBaselineOrphans = ((scaffoldStage.Kind == ScaffoldStageKind.Refinement) ? this.run.runner.FindPrunableOrphanSet(this.run.workspaceRoot, this.run.created) : null);
                    if (refinementBaseline != null)
                    {
                        // A refinement may only rewrite existing frontend files. Example: the
                        // baseline holds src/App.tsx and the edits target src/App.tsx and
                        // src/theme.ts. Then newFiles is [src/theme.ts], and the whole refinement
                        // is rejected as creating 1 new file before anything reaches disk.
                        string[] newFiles = staged.Select(edit => IncrementalScaffoldRunner.NormalizePath(edit.TargetPath)).Where(path => !refinementBaseline.ContainsKey(path)).Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToArray();
                        if (newFiles.Length != 0)
                        {
                            string reason = $"the visual refinement attempted to create {newFiles.Length} new file{((newFiles.Length == 1) ? string.Empty : "s")}, so the verified frontend was left unchanged";
                            await this.run.ReportAsync(ScaffoldProgress.Decision("Whether to let a visual refinement expand the application architecture", "keep the verified frontend unchanged", reason)).ConfigureAwait(continueOnCapturedContext: false);
                            this.run.stageResults.Add(new ScaffoldStageResult(scaffoldStage.Name, Array.Empty<string>(), null, reason));
                            return;
                        }
                    }
                    // For a Join, every frontend file's current content is read and keyed by
                    // normalized path, leaving out entries that read as null. This map is the
                    // rollback point if the wiring does not compile.
                    var joinBaseline = ((scaffoldStage.Kind == ScaffoldStageKind.Join) ? IncrementalScaffoldRunner.ScopeToHalf(this.run.created, ScaffoldStageComponent.Frontend, ScaffoldStageKind.Domain).Distinct(StringComparer.OrdinalIgnoreCase).Select(this.run.ReadBaselineEntry)
                        .Where(item => item.Item2 != null)
                        .ToDictionary(item => IncrementalScaffoldRunner.NormalizePath(item.Item1), item => item.Item2, StringComparer.OrdinalIgnoreCase) : null);
                    // Prior contents are captured before Apply so each write can be shown as a
                    // diff or as a creation. A failed Join also uses them to restore touched files
                    // outside the frontend baseline. For duplicate targets the last edit wins.
                    var incomingByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var previousByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (ScaffoldFileEdit edit in staged)
                    {
                        string normalizedTarget = IncrementalScaffoldRunner.NormalizePath(edit.TargetPath);
                        incomingByPath[normalizedTarget] = edit.NewContent;
                        previousByPath[normalizedTarget] = this.run.runner._files.Read(this.run.workspaceRoot, edit.TargetPath);
                    }
                    // Only paths that Apply reports as written are attributed, announced and added
                    // to created. fileOwners records this stage as the last writer of each such
                    // path.
                    var written = this.run.runner._files.Apply(this.run.workspaceRoot, staged);
                    foreach (string writtenPath in written)
                    {
                        string normalizedPath = IncrementalScaffoldRunner.NormalizePath(writtenPath);
                        this.fileOwners[normalizedPath] = index;
                        incomingByPath.TryGetValue(normalizedPath, out var incoming);
                        previousByPath.TryGetValue(normalizedPath, out var previous);
                        // Non-empty prior content makes the write an edit, shown as a line diff.
                        // Empty or missing prior content is announced as a new file with its line
                        // count.
                        if (!string.IsNullOrEmpty(previous))
                        {
                            var diff = ScaffoldLineDiff.Build(normalizedPath, previous, incoming ?? string.Empty);
                            await this.run.ReportAsync(ScaffoldProgress.Edit("Editing " + writtenPath, writtenPath, diff));
                        }
                        else
                        {
                            await this.run.ReportAsync(ScaffoldProgress.File("Creating " + writtenPath, writtenPath, IncrementalScaffoldRunner.CountLines(incoming), incoming));
                        }
                        this.run.created.Add(normalizedPath);
                    }

                    // Each intended write is re-read from disk. Mismatches are logged and reported
                    // but do not stop the stage; the verification below works on what is actually
                    // there.
                    AppliedChangeInspector.InspectionReport inspectionReport = AppliedChangeInspector.Inspect(staged.Select(edit => new AppliedChangeInspector.IntendedWrite(edit.TargetPath, edit.NewContent)).ToArray(), this.run.ReadOnDisk);
                    if (!inspectionReport.AllLanded)
                    {
                        this.run.runner._logger?.LogWarning("Stage '{Stage}' wrote {Count} file(s) that did not land as written.\n{Detail}", scaffoldStage.Name, inspectionReport.Missing.Count, inspectionReport.Summarize());
                        await this.run.ReportAsync(ScaffoldProgress.Build($"{inspectionReport.Missing.Count} file(s) from {scaffoldStage.Name} did not land as written — re-checking what is actually on disk.")).ConfigureAwait(continueOnCapturedContext: false);
                    }

                    // Starts generating the next stage while this one verifies. This happens only
                    // if the next stage is a Domain stage of the same frontend or backend half,
                    // this stage is neither a refinement nor a Join, and that half is not
                    // currently halted.
                    if (this.run.runner._pipelineEnabled && index + 1 < this.run.stages.Count)
                    {
                        ScaffoldStage nextStage = this.run.stages[index + 1];
                        if (nextStage != null && nextStage.Kind == ScaffoldStageKind.Domain && scaffoldStage.Kind is not (ScaffoldStageKind.Refinement or ScaffoldStageKind.Join) && scaffoldStage.Component is (ScaffoldStageComponent.Frontend or ScaffoldStageComponent.Backend) && nextStage.Component == scaffoldStage.Component && this.HaltReasonFor(scaffoldStage.Component) == null)
                        {
                            this.generationPipeline.TryStart(index + 1, this.RequestFor(index + 1), this.run.PrefetchStageAsync);
                        }
                    }

                    // When the backend checkpoint is deferred at this index, a backend stage
                    // verifies no half (null) and any other stage verifies the frontend. Otherwise
                    // the stage's own component is verified.
                    ScaffoldStageComponent? verifiedHalf = (IncrementalScaffoldRunner.BackendCheckpointDeferred(this.run.stages, index)
                        ? ((scaffoldStage.Component != ScaffoldStageComponent.Backend) ? ScaffoldStageComponent.Frontend : null)
                        : scaffoldStage.Component);
                    ScaffoldRepairReport stageOutput = await this.run.runner.VerifyStageOutputAsync(this.run.workspaceRoot, this.run.created, written, scaffoldStage, verifiedHalf, this.run.ReportAsync, this.run.cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    repairOrigins.AddRange(this.OriginsFrom(stageOutput, index));

                    ScaffoldVerificationReport stageVerification = null;
                    // The Join's wiring is provisional. The frontend is compiled with up to 3
                    // repair attempts, focused on the files just written, before the wiring is
                    // kept.
                    if (scaffoldStage.Kind == ScaffoldStageKind.Join)
                    {
                        await this.run.ReportAsync(ScaffoldProgress.Build("The API wiring is in place provisionally — compiling the frontend before I keep it."));
                        List<string> joinScope = IncrementalScaffoldRunner.ScopeToHalf(this.run.created, ScaffoldStageComponent.Frontend, ScaffoldStageKind.Domain);
                        ScaffoldRepairReport joinRepair = await this.run.runner._repair.VerifyAndRepairAsync(this.run.workspaceRoot, joinScope, 3, this.run.cancellationToken, this.run.ReportAsync, null, written).ConfigureAwait(continueOnCapturedContext: false);
                        stageVerification = joinRepair.Verification;
                        await this.run.ReportAsync(ScaffoldProgress.Verified(joinRepair.Verification, joinRepair.Summarize()));
                        // On failure the Join is undone. restore combines the frontend baseline
                        // with the prior contents of other touched files that existed before.
                        // introduced lists written or repair-made paths that had no earlier
                        // content; these are deleted and removed from created. Example: writing a
                        // new src/api.ts and a baseline src/App.tsx restores App.tsx and deletes
                        // api.ts.
                        if (!joinRepair.Verification.AllPassed)
                        {
                            ScaffoldFileEdit[] restore = joinBaseline.Concat(previousByPath.Where(pair => pair.Value != null && !joinBaseline.ContainsKey(pair.Key))).Select(pair => new ScaffoldFileEdit(pair.Key, pair.Value)).ToArray();
                            this.run.runner._files.Apply(this.run.workspaceRoot, restore);
                            string[] introduced = written.Concat(joinRepair.RepairedFiles).Select(path => IncrementalScaffoldRunner.NormalizePath(path)).Where(path => !joinBaseline.ContainsKey(path) && !(previousByPath.TryGetValue(path, out var prior) && prior != null)).Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToArray();
                            this.run.runner._files.Delete(this.run.workspaceRoot, introduced);
                            this.run.created.RemoveAll(path => introduced.Contains(IncrementalScaffoldRunner.NormalizePath(path), StringComparer.OrdinalIgnoreCase));
                            await this.run.ReportAsync(ScaffoldProgress.Decision("Whether to keep API wiring that leaves the frontend broken", "restore the verified frontend on its previous data source", "the API wiring still did not compile after bounded model repair, so the verified frontend was restored")).ConfigureAwait(continueOnCapturedContext: false);
                            this.run.stageResults.Add(new ScaffoldStageResult(scaffoldStage.Name, Array.Empty<string>(), stageVerification, "the API wiring still did not compile after bounded model repair, so the verified frontend was restored"));
                            return;
                        }
                        // A passing Join means the frontend builds with its wiring. Files the
                        // repairer touched are added to created without duplicates.
                        this.frontendCompiled = true;
                        foreach (string repaired in joinRepair.RepairedFiles)
                        {
                            if (!this.run.created.Contains(IncrementalScaffoldRunner.NormalizePath(repaired), StringComparer.OrdinalIgnoreCase))
                            {
                                this.run.created.Add(IncrementalScaffoldRunner.NormalizePath(repaired));
                            }
                        }
                    }
                    // Decided here from the files written. The announcement itself waits until any
                    // checkpoint result is known.
                    bool announceFeature = scaffoldStage.IsFeature && written.Count > 0;
                    // The first stage that manages to write a bootstrap placeholder starts the
                    // live preview. previewSignaled makes sure the preview is announced only once
                    // per run.
                    if (!this.run.previewSignaled && await this.run.runner.TryWriteBootstrapPlaceholderAsync(this.run.workspaceRoot, this.run.created, this.run.ReportAsync).ConfigureAwait(continueOnCapturedContext: false))
                    {
                        this.run.previewSignaled = true;
                        await this.run.ReportAsync(ScaffoldProgress.PreviewReady("Your app's first screen is ready — starting the live preview.")).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    // Solution references are ensured at every non-Join build checkpoint that has
                    // files, before the half is compiled.
                    if (scaffoldStage.BuildCheckpoint && this.run.created.Count > 0 && scaffoldStage.Kind != ScaffoldStageKind.Join)
                    {
                        await this.run.runner.EnsureSolutionReferencesExistAsync(this.run.workspaceRoot, this.run.created, this.run.ReportAsync).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    // Same choice as verifiedHalf. A null half means the backend checkpoint waits
                    // for the backend's last stage, so only a log line is written for this stage.
                    ScaffoldStageComponent? checkpointHalf = (IncrementalScaffoldRunner.BackendCheckpointDeferred(this.run.stages, index)
                        ? ((scaffoldStage.Component != ScaffoldStageComponent.Backend) ? ScaffoldStageComponent.Frontend : null)
                        : scaffoldStage.Component);
                    if (scaffoldStage.BuildCheckpoint && this.run.created.Count > 0 && scaffoldStage.Kind != ScaffoldStageKind.Join && !checkpointHalf.HasValue)
                    {
                        this.run.runner._logger?.LogInformation("Backend checkpoint for {Stage} deferred until the backend's last stage.", scaffoldStage.Name);
                    }
                    // A checkpoint for a half other than the stage's own runs only if created
                    // already holds files of that half. Example: a Shared stage with the backend
                    // deferred gets the Frontend half and compiles only if frontend files exist.
                    if (scaffoldStage.BuildCheckpoint && this.run.created.Count > 0 && scaffoldStage.Kind != ScaffoldStageKind.Join && checkpointHalf.HasValue && (checkpointHalf.GetValueOrDefault() == scaffoldStage.Component || IncrementalScaffoldRunner.ScopeToHalf(this.run.created, checkpointHalf.Value, scaffoldStage.Kind).Count > 0))
                    {
                        // Tsconfig strictness is sanitized before each compile, so the checkpoint
                        // builds against the adjusted settings.
                        await this.run.runner.SanitizeTsconfigStrictnessAsync(this.run.workspaceRoot, this.run.ReportAsync).ConfigureAwait(continueOnCapturedContext: false);
                        await this.run.ReportAsync(ScaffoldProgress.Build("That's the " + scaffoldStage.Name.ToLowerInvariant() + " in place — let me compile it now to catch any errors before I go further."));
                        List<string> checkpointScope = IncrementalScaffoldRunner.ScopeToHalf(this.run.created, checkpointHalf.Value, scaffoldStage.Kind);
                        // A Code-stage ceiling is passed to the repairer only when all of these
                        // hold: the stage is a pipelined Domain stage of the frontend or backend,
                        // it is not the backend's last stage, a frontend stage's frontend has
                        // already compiled, and a Code build plan exists for the scope. Otherwise
                        // no ceiling is passed.
                        ScaffoldVerificationStage? speculativeRepairCeiling = (this.run.runner._pipelineEnabled && scaffoldStage.Kind == ScaffoldStageKind.Domain && scaffoldStage.Component != ScaffoldStageComponent.Shared && index != this.lastBackendStage && (scaffoldStage.Component != ScaffoldStageComponent.Frontend || this.frontendCompiled) && ScaffoldBuildPlanner.PlanFor(ScaffoldVerificationStage.Code, this.run.workspaceRoot, checkpointScope).Count > 0) ? ScaffoldVerificationStage.Code : null;
                        // Repair budget: a refinement gets 0 attempts (verify only), a backend
                        // stage 6, a feature stage 3 and anything else 1. Example: a frontend
                        // feature stage gets 3.
                        int maxAttempts = ((scaffoldStage.Kind == ScaffoldStageKind.Refinement) ? 0 : ((scaffoldStage.Component == ScaffoldStageComponent.Backend) ? 6 : (scaffoldStage.IsFeature ? 3 : 1)));
                        ScaffoldRepairReport checkpointRepair = await this.run.runner._repair.VerifyAndRepairAsync(this.run.workspaceRoot, checkpointScope, maxAttempts, this.run.cancellationToken, this.run.ReportAsync, null, written, null, speculativeRepairCeiling).ConfigureAwait(continueOnCapturedContext: false);
                        // A failed non-refinement checkpoint gets one longer repair run. Its
                        // report replaces the first only if it ends verified; an unverified second
                        // run leaves the first report in place.
                        if (checkpointRepair.Verification.AnyFailed && scaffoldStage.Kind != ScaffoldStageKind.Refinement)
                        {
                            await this.run.ReportAsync(ScaffoldProgress.Build($"The {IncrementalScaffoldRunner.ComponentWord(scaffoldStage.Component)} still does not build after {maxAttempts} " + "attempt(s) — giving it a longer run at the root cause before I add anything else.")).ConfigureAwait(continueOnCapturedContext: false);
                            ScaffoldRepairReport longerRepair = await this.run.runner._repair.VerifyAndRepairAsync(this.run.workspaceRoot, checkpointScope, EscalatedBuildRepairAttempts, this.run.cancellationToken, this.run.ReportAsync, null, written, null, speculativeRepairCeiling).ConfigureAwait(continueOnCapturedContext: false);
                            if (longerRepair.Verification.Verified)
                            {
                                checkpointRepair = longerRepair;
                            }
                        }
                        stageVerification = checkpointRepair.Verification;
                        repairOrigins.AddRange(this.OriginsFrom(checkpointRepair, index));
                        // Only frontend and backend stages update their compiled flags; a Shared
                        // stage changes neither.
                        if (scaffoldStage.Component == ScaffoldStageComponent.Frontend)
                        {
                            this.frontendCompiled = checkpointRepair.Verification.AllPassed;
                        }
                        else if (scaffoldStage.Component == ScaffoldStageComponent.Backend)
                        {
                            this.backendCompiled = checkpointRepair.Verification.AllPassed;
                        }
                        ScaffoldStageComponent half = checkpointHalf.Value;
                        // A failed half is halted, so later feature stages of that half are
                        // skipped, and TryAdd keeps the first reason given. A full pass lifts that
                        // half's halt, and a passing Shared checkpoint lifts every halt. A report
                        // that neither failed nor fully passed leaves the halt state unchanged.
                        if (checkpointRepair.Verification.AnyFailed && scaffoldStage.Kind != ScaffoldStageKind.Refinement)
                        {
                            this.haltedHalves.TryAdd(half, "the " + IncrementalScaffoldRunner.ComponentWord(half) + " does not build, and adding features on top of a broken build buries the error that has to be fixed first");
                        }
                        else if (checkpointRepair.Verification.AllPassed)
                        {
                            this.haltedHalves.TryRemove(half, out var _);
                            if (half == ScaffoldStageComponent.Shared)
                            {
                                this.haltedHalves.Clear();
                            }
                        }
                        await this.run.ReportAsync(ScaffoldProgress.Verified(checkpointRepair.Verification, checkpointRepair.Summarize()));
                        foreach (string repaired in checkpointRepair.RepairedFiles)
                        {
                            if (!this.run.created.Contains(IncrementalScaffoldRunner.NormalizePath(repaired), StringComparer.OrdinalIgnoreCase))
                            {
                                this.run.created.Add(IncrementalScaffoldRunner.NormalizePath(repaired));
                            }
                        }
                        // A refinement is kept only if it compiled and disconnected no existing
                        // file. Orphans are counted against the set captured before writing.
                        // Otherwise the snapshot is restored, with the written and repaired paths
                        // passed along. frontendCompiled is set back to true because a refinement
                        // only ever runs on a frontend that had passed.
                        if (scaffoldStage.Kind == ScaffoldStageKind.Refinement)
                        {
                            string[] newOrphans = (checkpointRepair.Verification.AllPassed ? this.run.runner.FindPrunableOrphanSet(this.run.workspaceRoot, this.run.created).Where(path => !refinementBaselineOrphans.Contains(path)).ToArray()
                                : Array.Empty<string>());
                            if (!checkpointRepair.Verification.AllPassed || newOrphans.Length != 0)
                            {
                                this.run.runner.RestoreSnapshot(this.run.workspaceRoot, this.run.created, refinementBaseline, written.Concat(checkpointRepair.RepairedFiles));
                                this.frontendCompiled = true;
                                string restoreReason = (checkpointRepair.Verification.AllPassed ? $"the visual refinement disconnected {newOrphans.Length} existing source file{((newOrphans.Length == 1) ? string.Empty : "s")} from the rendered application, so the exact verified frontend was restored" : "the visual refinement did not compile, so the exact verified frontend was restored");
                                await this.run.ReportAsync(ScaffoldProgress.Decision("Whether to keep a visual refinement that weakens the working application", "restore the verified frontend", restoreReason)).ConfigureAwait(continueOnCapturedContext: false);
                                this.run.stageResults.Add(new ScaffoldStageResult(scaffoldStage.Name, Array.Empty<string>(), stageVerification, restoreReason));
                                return;
                            }
                        }
                        // After a checkpoint, the preview starts once a frontend entry exists.
                        // When previewWaitsForAFeature is set, it also waits for a feature stage.
                        if (!this.run.previewSignaled && IncrementalScaffoldRunner.HasFrontendEntry(this.run.created, this.run.workspaceRoot) && (!this.previewWaitsForAFeature || scaffoldStage.IsFeature))
                        {
                            this.run.previewSignaled = true;
                            await this.run.ReportAsync(ScaffoldProgress.PreviewReady("Your app's first screen is ready — starting the live preview so you can watch it build.")).ConfigureAwait(continueOnCapturedContext: false);
                        }
                    }
                    // A feature is announced when no checkpoint ran (null verification) or none of
                    // its checks failed.
                    if (announceFeature && (stageVerification == null || !stageVerification.AnyFailed))
                    {
                        await this.run.ReportAsync(ScaffoldProgress.FeatureAdded(IncrementalScaffoldRunner.BuildFeatureAnnouncement(scaffoldStage))).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    // After the backend's last stage, the API is started and every contract
                    // endpoint is called, with bounded repair. Success sets backendApiVerified,
                    // which a later Join reads; failure or a null report leaves the flag as it
                    // was.
                    if (index == this.lastBackendStage && this.contractEndpoints != null && this.contractEndpoints.Count > 0)
                    {
                        await this.run.ReportAsync(ScaffoldProgress.Build("The API and its data are in place — starting it on its own and calling every route it promised to serve."));
                        ScaffoldRunReport backendRun = await this.run.runner.RunAndRepairAsync(this.run.workspaceRoot, this.run.created, null, this.contractEndpoints, this.run.ReportAsync, this.run.cancellationToken, BackendApiRepairAttempts).ConfigureAwait(continueOnCapturedContext: false);
                        if (backendRun != null)
                        {
                            await this.run.ReportAsync(ScaffoldProgress.Verify(backendRun.Summarize()));
                            if (backendRun.Succeeded)
                            {
                                this.backendApiVerified = true;
                            }
                        }
                    }
                    // A completed stage records its written files, verification and distinct
                    // repair origins. MarkStagesCompleted takes the count of stages done, which is
                    // index + 1.
                    this.run.stageResults.Add(new ScaffoldStageResult(scaffoldStage.Name, written, stageVerification, null)
                    {
                        RepairOrigins = repairOrigins.Distinct().ToArray()
                    });
                    this.run.MarkStagesCompleted(index + 1);
                }
                catch
                {
                    // Any exception, including a pause from an interjection or a cancellation, is
                    // reported as "stopped" and rethrown unchanged.
                    outcome = "stopped";
                    throw;
                }
            }
            finally
            {
                try
                {
                    await this.run.ReportAsync(ScaffoldProgress.Lifecycle(index + 1, outcome));
                }
                finally
                {
                    // Runs even if the lifecycle report throws. The step is restored, and the next
                    // stage waiting on writtenThrough is released; TrySetResult does not throw if
                    // the source is already completed.
                    this.run.currentStep.Value = previousStep;
                    this.writtenThrough[index].TrySetResult();
                }
            }
        }
    }
}
