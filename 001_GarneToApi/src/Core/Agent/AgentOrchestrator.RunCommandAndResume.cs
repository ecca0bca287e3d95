using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Interjection;
using GarneTo.Api.Core.Agent.RepositoryAwareness;
using GarneTo.Api.Core.Agent.Verification;
using GarneTo.Api.Core.Agent.Timeline;
using GarneTo.Api.Core.Agent.Checkpoints;

namespace GarneTo.Api.Core.Agent;

public sealed partial class AgentOrchestrator : IAgentOrchestrator
{
    /// <summary>
    /// Runs the build preflight for an ordinary request, streams a started step and then a passed
    /// or failed event, and returns only the broker's explanation text, not the preflight result
    /// itself.
    /// </summary>
    private async Task<string> RunBuildPreflightAsync(
        AgentRequest request,
        TaskType taskType,
        string taskId,
        Func<AgentStreamEvent, Task> onStream,
        CancellationToken cancellationToken)
    {
        // The step is created with outcome running and streamed before analysis starts, so the
        // client sees the preflight begin.
        var preflightStep = SystemStepFor(taskId, SystemStepKinds.BuildPreflight);
        await onStream(SystemStepEvent(taskId, preflightStep, AgentStages.BuildPreflight));

        // Created on first use from the stored options and kept in the field, so later preflights,
        // including the one in TryHandleRunCommandAsync, reuse the same instance.
        _buildPreflightService ??= new GarneTo.Api.Core.Agent.Build.BuildPreflightService(_buildPreflightOptions);
        // Only the paths of the relevant sections are passed to the analysis, not their contents.
        var preflight = await _buildPreflightService.AnalyzeAsync(
            request.SessionId,
            request.Input,
            request.Context.WorkspaceRoot,
            request.RelevantSections.Select(section => section.Path).ToArray(),
            request.SelectedProject,
            request.SelectedSolution,
            request.SelectedBuildProfile,
            taskType,
            cancellationToken);

        // Mutates the step already streamed as running; the event below carries that same object,
        // with the same Id, now marked succeeded or failed.
        preflightStep.Outcome = preflight.ExecutionReady ? "succeeded" : "failed";
        await onStream(new AgentStreamEvent
        {
            Type = "event",
            EventName = preflight.ExecutionReady ? "build_preflight_passed" : "build_preflight_failed",
            TaskId = taskId,
            CurrentStep = preflight.ExecutionReady ? AgentStages.BuildPreflight : AgentStages.BuildPreflightFailed,
            SystemStep = preflightStep,
            Snapshot = BuildPreflightPayloadAdapter.CreateEventData(preflight)
        });

        (var resolution, var explanationMessage) = preflight.ExecutionResolution is null
            ? BrokerExecutionResolver.CreateFailureResolution(
                request.Input,
                ["No preflight execution resolution was available."],
                retryRecommended: false,
                lastAttemptedStep: "build_preflight")
            : BrokerExecutionResolver.FromPreflight(request.Input, preflight.ExecutionResolution);

        // The resolution comes from the preflight. When the preflight produced none, a
        // non-retryable failure resolution is used instead, recording build_preflight as the last
        // step. The resume-state entry is cleared only when the metadata built from that
        // resolution does not call for a deterministic explanation; otherwise the stored entry is
        // left in place.
        if (!AgentResponseMetadata.RequiresDeterministicExplanation(AgentResponseMetadata.Build(taskType, resolution)))
        {
            _runResumeStateStore.Clear(request.SessionId, request.Context?.WorkspaceRoot);
        }

        // The explanation is returned in both the passed and failed cases.
        return explanationMessage;
    }

    /// <summary>
    /// Executes the request's target through the build execution engine and returns a completed or
    /// failed response on every path that does not throw. Build commands also pass a preflight
    /// first and get a fix decision on failure; any other command is run once and its output
    /// reported as it is.
    /// </summary>
    private async Task<AgentResponse?> TryHandleRunCommandAsync(
        AgentRequest request,
        string taskId,
        Func<AgentStreamEvent, Task> onStream,
        CancellationToken cancellationToken)
    {
        // Streamed as running. The preflight-failure, success and plain-failure paths below set
        // its Outcome.
        var runStep = SystemStepFor(taskId, SystemStepKinds.BrokerExecution);
        await onStream(SystemStepEvent(taskId, runStep, AgentStages.ExecutingTool));

        // TargetPath, when present, is used as the command in place of the free-text input.
        var target = (request.TargetPath ?? request.Input).Trim();
        // Normalized only for matching. Trailing ., ! and ? are stripped, so "Build!" or "dotnet
        // build." still count as a build, while target itself is executed with only whitespace
        // trimmed.
        var lower = target.Trim().ToLowerInvariant().TrimEnd('.', '!', '?');
        // Set from the fix decision's AttemptCount after a failed build and incremented on
        // success. For example, a failure with AttemptCount 1 followed by a successful rebuild
        // reaches 2, which triggers the retry event; a first-time success reaches only 1.
        var runAttempt = 0;
        GarneTo.Api.Core.Agent.Build.BuildExecutionResult? buildResult = null;
        string? failureStage = null;

        // Case-insensitive comparison, although lower is already lower-cased.
        if (new[] { "build", "dotnet build" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            _buildPreflightService ??= new GarneTo.Api.Core.Agent.Build.BuildPreflightService(_buildPreflightOptions);
            // The analysis uses the fixed input "build" and TaskType.BuildSolution, so "dotnet
            // build" and "build" are preflighted the same way regardless of the request's wording.
            var preflight = await _buildPreflightService.AnalyzeAsync(
                request.SessionId,
                "build",
                request.Context.WorkspaceRoot,
                request.RelevantSections.Select(section => section.Path).ToArray(),
                request.SelectedProject,
                request.SelectedSolution,
                request.SelectedBuildProfile,
                TaskType.BuildSolution,
                cancellationToken);

            // A preflight that is not execution-ready ends the run before any command executes.
            // The response carries the preflight result and its resolution, or a non-retryable
            // fallback resolution when the preflight produced none.
            if (!preflight.ExecutionReady)
            {
                runStep.Outcome = "failed";
                (var failureResolution, var failureMessage) = preflight.ExecutionResolution is null
                    ? BrokerExecutionResolver.CreateFailureResolution(
                        "build",
                        ["Build preflight did not produce an execution resolution."],
                        retryRecommended: false,
                        lastAttemptedStep: "build_preflight")
                    : BrokerExecutionResolver.FromPreflight("build", preflight.ExecutionResolution);

                return AgentResponseMetadata.ApplyBrokerResolution(
                    new AgentResponse
                {
                    Type = "generate",
                    Status = "Failed",
                    Content = failureMessage,
                    Message = failureMessage,
                    UserVisibleMessage = failureMessage,
                    Diff = null,
                    ChangedFiles = Array.Empty<string>(),
                    Preflight = preflight,
                    TimelineAvailable = true,
                    RollbackAvailable = false
                    }, failureResolution);
            }
        }

        // Each pass runs the command once. The only way back to the top is the continue after a
        // fixed, auto-fixable build error, and cancellation is checked before every run.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            buildResult = await _buildExecutionEngine.ExecuteAsync(
                request.Context.WorkspaceRoot,
                target,
                cancellationToken);

            var result = buildResult.ToolExecution;
            var succeeded = result.Success;
            // Error output, when present, goes after standard output on a new line, and the
            // combined text is streamed as one chunk before success or failure is decided.
            var content = result.Error is null ? result.Output : $"{result.Output}\n{result.Error}";
            await onStream(new AgentStreamEvent { Type = "chunk", Delta = content, TaskId = taskId });

            if (succeeded)
            {
                runAttempt++;
                // A count above one means a fix cycle came before this success, so a retry step
                // for the run command is streamed.
                if (runAttempt > 1)
                {
                    await onStream(SystemStepEvent(taskId, SystemStepFor(taskId, SystemStepKinds.Retry, "run command"), AgentStages.ExecutingTool));
                    failureStage = null;
                }

                runStep.Outcome = "succeeded";
                // The success message repeats the command and its combined output.
                return AgentResponseMetadata.EnsureBrokerResolution(
                    CompletedTextResponse($"Ran command: `{target}`\n\n{content}"));
            }

            // The fix path is taken only for builds and only while runAttempt is still zero. Once
            // a decision has set runAttempt to a nonzero count, a later failure falls through to
            // the plain failure response below.
            if (runAttempt == 0
                && lower is "build" or "dotnet build")
            {
                // Created on first use from the classifier, fix service and completion verifier
                // fields, then reused across requests.
                _buildFixOrchestrator ??= new BuildFixOrchestrator(
                    _buildClassifier,
                    _buildFixService,
                    _buildFixCompletionVerifier);

                var decision = await _buildFixOrchestrator.DecideAsync(buildResult, cancellationToken);
                runAttempt = decision.AttemptCount;
                // Falls back to dotnet_build when the classification's primary error code is null,
                // empty or whitespace.
                failureStage = string.IsNullOrWhiteSpace(decision.Classification.PrimaryErrorCode) ? "dotnet_build" : decision.Classification.PrimaryErrorCode!;

                // ShouldRetryBuild uses the same test as the branch below, so the proposal records
                // whether the loop rebuilds.
                var proposal = new BuildFixProposal
                {
                    Diagnosis = decision.Classification.Diagnosis,
                    Classification = decision.Classification,
                    CompletionStatus = decision.CompletionStatus,
                    CompletionMessage = decision.CompletionMessage,
                    ProposedChanges = decision.ProposedChanges,
                    ShouldRetryBuild = decision.Classification.IsAutoFixable && decision.CompletionStatus == BuildFixCompletionStatus.Fixed,
                    AttemptCount = decision.AttemptCount,
                    MaxAttempts = decision.MaxAttempts,
                    FailureStage = failureStage
                };

                if (decision.Classification.IsAutoFixable && decision.CompletionStatus == BuildFixCompletionStatus.Fixed)
                {
                    // The with expression copies the fresh step and fills in attempt number,
                    // attempt limit and error code. The step is streamed already marked succeeded
                    // because the fix is reported before the rebuild runs.
                    var attemptStep = SystemStepFor(taskId, SystemStepKinds.Retry, "build error fix") with
                    {
                        StepNumber = decision.AttemptCount,
                        StepCount = decision.MaxAttempts,
                        Detail = decision.Classification.PrimaryErrorCode,
                        Outcome = "succeeded",
                    };
                    await onStream(SystemStepEvent(taskId, attemptStep, AgentStages.ExecutingTool));
                    // Returns to the top of the loop to run the build again.
                    continue;
                }

                // For exhausted or blocked decisions, the formatted status message is added after
                // the diagnosis; any other non-fixed status returns the diagnosis alone.
                if (decision.CompletionStatus == BuildFixCompletionStatus.Exhausted || decision.CompletionStatus == BuildFixCompletionStatus.Blocked)
                    return AgentResponseMetadata.EnsureBrokerResolution(new AgentResponse
                    {
                        Type = "generate",
                        Status = "Failed",
                        Content = $"{proposal.Diagnosis}\n\n{BuildFixStatusFormatter.FormatMessage(proposal)}",
                        Diff = null,
                        FailedTool = "dotnet_build",
                        FailureStage = failureStage,
                        RecommendedTool = "dotnet_build",
                        ChangedFiles = Array.Empty<string>(),
                        BuildFixProposal = proposal,
                        BuildFixHistory = decision.History,
                        TimelineAvailable = true,
                        RollbackAvailable = false
                    });

                // Reached when the error is not auto-fixable, or when the status is not Fixed,
                // Exhausted or Blocked.
                return AgentResponseMetadata.EnsureBrokerResolution(new AgentResponse
                {
                    Type = "generate",
                    Status = "Failed",
                    Content = proposal.Diagnosis,
                    Diff = null,
                    FailedTool = "dotnet_build",
                    FailureStage = failureStage,
                    RecommendedTool = "dotnet_build",
                    ChangedFiles = Array.Empty<string>(),
                    BuildFixProposal = proposal,
                    BuildFixHistory = decision.History,
                    TimelineAvailable = true,
                    RollbackAvailable = false
                });
            }

            // Non-build commands, and builds that fail again after a fix decision, end here with
            // the raw command output.
            runStep.Outcome = "failed";
            return AgentResponseMetadata.EnsureBrokerResolution(new AgentResponse
            {
                Type = "generate",
                Status = "Failed",
                Content = $"Command failed: `{target}`\n\n{content}",
                Diff = null,
                ChangedFiles = Array.Empty<string>(),
                TimelineAvailable = true,
                RollbackAvailable = false
            });
        }
    }

    /// <summary>
    /// The Id joins task id, kind and a GUID in format N (32 hex digits, no hyphens), so repeated
    /// steps of the same kind stay distinct. Every step starts with outcome running.
    /// </summary>
    private static AgentSystemStep SystemStepFor(string taskId, string kind, string? subject = null) => new()
    {
        Id = $"{taskId}:{kind}:{Guid.NewGuid():N}",
        Kind = kind,
        Outcome = "running",
        Subject = subject
    };

    /// <summary>
    /// Wraps a step as a system_step event tagged with the given stage name.
    /// </summary>
    private static AgentStreamEvent SystemStepEvent(string taskId, AgentSystemStep step, string stage) => new()
    {
        Type = "event",
        EventName = "system_step",
        TaskId = taskId,
        CurrentStep = stage,
        SystemStep = step
    };

    /// <summary>
    /// The success shape puts the same text in Content, Message and UserVisibleMessage, with no
    /// diff, no changed files and rollback unavailable.
    /// </summary>
    private static AgentResponse CompletedTextResponse(string message) => new()
    {
        Type = "generate",
        Status = "Completed",
        Content = message,
        Message = message,
        UserVisibleMessage = message,
        Diff = null,
        ChangedFiles = Array.Empty<string>(),
        TimelineAvailable = true,
        RollbackAvailable = false
    };

    /// <summary>
    /// Saves one checkpoint record for the session and workspace from the aggregated investigation.
    /// Nothing is saved unless both a session id and a workspace root are present.
    /// </summary>
    private void PersistInvestigationCheckpoint(
        AgentRequest request,
        AgentIntent intent,
        TaskType taskType,
        AgentScopeDecision scopeDecision,
        string baseObjective,
        string continuationObjective,
        LlmInvestigationResult aggregate,
        int remainingPasses,
        RepositoryInvestigationSnapshot? repositoryInvestigationSnapshot = null)
    {
        var workspaceRoot = request.Context?.WorkspaceRoot;
        if (string.IsNullOrWhiteSpace(request.SessionId) || string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return;
        }

        // Uses the intent's canonical envelope when it has one; otherwise an envelope is built
        // from the request. The request's target path and the IDE action's target path are passed
        // alongside.
        var targetPath = ResolveMutationTargetPath(
            intent.CanonicalEnvelope ?? CanonicalRequestEnvelopeAdapter.FromRequest(request),
            intent,
            request.TargetPath,
            request.Context?.IdeAction?.TargetPath);
        // Merges the intent's sections with the sections the investigation found.
        var sections = MergeSections(intent.RelevantSections, aggregate.Sections);
        // Coverage is empty when no repository snapshot is supplied.
        var areaCoverage = BuildAreaCoverageSummary(aggregate, repositoryInvestigationSnapshot);
        // RemainingPasses is clamped, so -2 is stored as 0. ScopedFiles joins the scope decision's
        // files with the investigation's, drops blanks, normalizes them, removes duplicates
        // ignoring case and keeps the first 50 in that order. Both summary strings are null
        // without a snapshot.
        _investigationCheckpointStore.Save(new InvestigationCheckpointRecord
        {
            SessionId = request.SessionId,
            WorkspaceRoot = workspaceRoot,
            OriginalObjective = baseObjective,
            ContinuationObjective = continuationObjective,
            TargetPath = targetPath,
            TaskType = taskType,
            Status = ResolveInvestigationCheckpointStatus(aggregate),
            RemainingPasses = Math.Max(0, remainingPasses),
            TerminationReason = aggregate.NextRecommendedAction,
            ScopedFiles = scopeDecision.Files
                .Concat(aggregate.Files ?? Array.Empty<string>())
                .Where(file => !string.IsNullOrWhiteSpace(file))
                .Select(NormalizePath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(50)
                .ToArray(),
            RelevantSections = sections,
            Investigation = aggregate,
            RepositoryAreaPlanSummary = repositoryInvestigationSnapshot is not null
                ? $"Areas: {repositoryInvestigationSnapshot.Areas.Count}, EntryPoints: {repositoryInvestigationSnapshot.EntryPoints.Count}, Projects: {repositoryInvestigationSnapshot.Projects.Count}"
                : null,
            CoveredArchitectureAreas = areaCoverage.CoveredAreaKeys,
            AreaCoverageEntries = areaCoverage.Entries,
            RepositorySnapshotSummary = repositoryInvestigationSnapshot is not null
                ? $"Files: {repositoryInvestigationSnapshot.TotalFiles}, Areas: {string.Join(", ", repositoryInvestigationSnapshot.Areas.Select(a => a.AreaKey))}"
                : null
        });
    }

    /// <summary>
    /// Builds a lightweight architecture map from the repository index. Each path is lower-cased
    /// and slash-normalized only for ClassifyPath, and the original path is added to every area it
    /// matches, so one file can sit in several areas and an unmatched file in none. A null index
    /// gives null.
    /// </summary>
    private static RepositoryInvestigationSnapshot? BuildRepositoryPlanForInvestigation(
        GarneTo.Api.Contracts.Models.RepositoryIndexSnapshot? indexSnapshot)
    {
        if (indexSnapshot is null)
        {
            return null;
        }

        var areaFiles = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in indexSnapshot.Files)
        {
            var path = file.Path.Replace('\\', '/').ToLowerInvariant();
            var classes = ClassifyPath(path);
            foreach (var areaKey in classes)
            {
                if (!areaFiles.ContainsKey(areaKey))
                {
                    areaFiles[areaKey] = new List<string>();
                }

                areaFiles[areaKey].Add(file.Path);
            }
        }

        // Each area keeps only its first recorded file as its single candidate.
        var areas = areaFiles.Select(kv =>
            new RepositoryArchitectureAreaSummary { AreaKey = kv.Key, CandidateFiles = kv.Value.Count > 0 ? [kv.Value.First()] : [] }).ToArray();

        var entryPoints = indexSnapshot.Files
            .Where(f => f.Path.EndsWith("Program.cs", StringComparison.OrdinalIgnoreCase)
                    || f.Path.EndsWith("Startup.cs", StringComparison.OrdinalIgnoreCase)
                    || f.Path.Contains("/middleware/", StringComparison.OrdinalIgnoreCase))
            .Select(f => new RepositoryEntryPointSummary
            {
                FilePath = f.Path,
                EntryPointType = f.Path.EndsWith("Program.cs", StringComparison.OrdinalIgnoreCase) ? "startup"
                    : f.Path.EndsWith("Startup.cs", StringComparison.OrdinalIgnoreCase) ? "startup"
                    : "middleware"
            })
            .ToArray();

        // Every .csproj in the index becomes a project, named by its file name without the
        // extension.
        var projects = indexSnapshot.Files
            .Where(f => f.Path.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
            .Select(f => new RepositoryProjectSummary
            {
                ProjectPath = f.Path,
                ProjectName = Path.GetFileNameWithoutExtension(f.Path)
            })
            .ToArray();

        // TotalFiles counts all indexed files, classified or not, and the timestamp is taken when
        // the map is built.
        return new RepositoryInvestigationSnapshot
        {
            RootPath = indexSnapshot.RootPath,
            Areas = areas.AsReadOnly(),
            EntryPoints = entryPoints.AsReadOnly(),
            Projects = projects.AsReadOnly(),
            TotalFiles = indexSnapshot.Files.Count,
            TotalProjects = projects.Length,
            GeneratedAtUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Measures which architecture areas the investigation touched. It returns empty keys and null
    /// entries when there is no snapshot or the snapshot has no areas.
    /// </summary>
    private static (IReadOnlyList<string> CoveredAreaKeys, IReadOnlyList<InvestigationAreaCoverageEntry>? Entries)
        BuildAreaCoverageSummary(LlmInvestigationResult aggregate, RepositoryInvestigationSnapshot? repositoryInvestigationSnapshot)
    {
        if (repositoryInvestigationSnapshot is null || repositoryInvestigationSnapshot.Areas.Count == 0)
        {
            return (Array.Empty<string>(), null);
        }

        // Visited files are the union of investigation files, section paths (null becomes empty),
        // evidence files and validated-evidence files, with blanks removed and duplicates dropped
        // ignoring case.
        var visitedFiles = aggregate.Files
            .Concat(aggregate.Sections.Select(s => s.Path ?? string.Empty))
            .Concat(aggregate.Evidence.Select(e => e.File))
            .Concat(aggregate.ValidatedEvidence.Select(e => e.File))
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var coveredAreaSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in visitedFiles)
        {
            var path = file.Replace('\\', '/').ToLowerInvariant();
            var areaKeys = ClassifyPath(path);
            foreach (var areaKey in areaKeys)
            {
                coveredAreaSet.Add(areaKey);
            }
        }

        // Covered keys come from every visited file, so they can include area keys the snapshot
        // does not list. The entries below cover only the snapshot's own areas.
        var coveredAreaKeys = coveredAreaSet.ToArray();

        // An area is covered if any visited file classifies into it. Covered areas get
        // IntentFallbackConfidenceThreshold as confidence; unstarted ones get 0 and a blocking
        // reason.
        var entries = repositoryInvestigationSnapshot.Areas.Select(area =>
        {
            var covered = coveredAreaSet.Contains(area.AreaKey);
            // Classifies every visited file again for each area to find that area's files, which
            // also feed the file and evidence counts.
            var areaFiles = visitedFiles.Where(f =>
                ClassifyPath(f.Replace('\\', '/').ToLowerInvariant()).Contains(area.AreaKey)).ToArray();
            return new InvestigationAreaCoverageEntry
            {
                AreaKey = area.AreaKey,
                Status = covered
                    ? InvestigationAreaCoverageStatus.Covered
                    : InvestigationAreaCoverageStatus.Unstarted,
                Confidence = covered ? IntentFallbackConfidenceThreshold : 0.0,
                FilesRead = areaFiles.Length,
                EvidenceCount = aggregate.ValidatedEvidence.Count(e => areaFiles.Any(af => af.Equals(e.File, StringComparison.OrdinalIgnoreCase))),
                ValidatedEvidenceCount = aggregate.ValidatedEvidence.Count(e => areaFiles.Any(af => af.Equals(e.File, StringComparison.OrdinalIgnoreCase))),
                RepresentativeFiles = areaFiles.Length > 0 ? areaFiles : Array.Empty<string>(),
                BlockingReason = covered ? null : "Area has not been investigated yet."
            };
        }).ToArray();

        return (coveredAreaKeys, entries);
    }

    /// <summary>
    /// Expects a lower-cased, forward-slash path and returns every area whose substring rule
    /// matches, in a fixed order, or an empty list when none match. For example,
    /// src/core/services/authservice.cs yields authentication and service_domain.
    /// </summary>
    private static IReadOnlyList<string> ClassifyPath(string normalized)
    {
        var classifications = new List<string>();

        if (normalized.EndsWith("program.cs", StringComparison.Ordinal) || normalized.EndsWith("startup.cs", StringComparison.Ordinal) || normalized.Contains("/middleware/"))
            classifications.Add("startup");

        if (normalized.Contains("config") || normalized.Contains("settings") || normalized.EndsWith("appsettings.json", StringComparison.Ordinal))
            classifications.Add("configuration");

        if (normalized.Contains("auth") || normalized.Contains("identity") || normalized.Contains("jwt") || normalized.Contains("login"))
            classifications.Add("authentication");

        if (normalized.Contains("controller") || normalized.Contains("/api/"))
            classifications.Add("controller_api");

        if (normalized.Contains("service") || normalized.Contains("domain") || normalized.Contains("/core/"))
            classifications.Add("service_domain");

        if (normalized.Contains("repository") || normalized.Contains("infrastructure") || normalized.Contains("/data/"))
            classifications.Add("infrastructure");

        if (normalized.Contains("test"))
            classifications.Add("tests");

        return classifications;
    }

    /// <summary>
    /// False for a null or blank prompt; otherwise the continuation regex decides.
    /// </summary>
    internal static bool LooksLikeRunContinuation(string? prompt)
    {
        return !string.IsNullOrWhiteSpace(prompt) && RunResumeContinuationRegex.IsMatch(prompt);
    }

    /// <summary>
    /// Folds notes recorded during a paused run into the continuation prompt, then clears the
    /// stored state. It does nothing without a session, a workspace, stored state and a prompt the
    /// continuation regex accepts.
    /// </summary>
    private void ConsumeRunResumeNotesIfApplicable(AgentRequest request)
    {
        var workspaceRoot = request.Context?.WorkspaceRoot;
        if (string.IsNullOrWhiteSpace(request.SessionId) || string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return;
        }

        var state = _runResumeStateStore.TryGet(request.SessionId, workspaceRoot);
        if (state is null)
        {
            return;
        }

        // Tests the sanitized Input, or OriginalInput when Input is blank.
        var prompt = ObjectiveSanitizer.Clean(!string.IsNullOrWhiteSpace(request.Input) ? request.Input : request.OriginalInput);
        if (string.IsNullOrWhiteSpace(prompt) || !RunResumeContinuationRegex.IsMatch(prompt))
        {
            return;
        }

        if (state.PendingNotes.Count > 0)
        {
            // Each note is trimmed and bulleted on its own line, so notes " check logs" and "add a
            // test" become "- check logs" and "- add a test".
            var notes = string.Join(
                "\n",
                state.PendingNotes.Select(note => $"- {note.Trim()}"));
            // The notes are appended after the unsanitized Input, and both Input and OriginalInput
            // receive the combined text so later stages see it.
            var augmented = request.Input + "\n\nAlso account for what I asked while you were working:\n" + notes;
            request.Input = augmented;
            request.OriginalInput = augmented;
        }

        // Cleared even when there were no pending notes, so the first accepted continuation
        // consumes the stored state.
        _runResumeStateStore.Clear(request.SessionId, workspaceRoot);
        _logger.LogInformation(
            "Consumed run resume snapshot on continuation. sessionId={SessionId} phase={Phase} notes={Notes}",
            request.SessionId,
            state.Phase,
            state.PendingNotes.Count);
    }

    /// <summary>
    /// Rewrites the request to continue a saved investigation when a resumable checkpoint exists
    /// for this session and workspace. Three gates must pass first, in this order: the paused-run
    /// check, ShouldResumeInvestigation, then scope compatibility.
    /// </summary>
    private void RestoreInvestigationContinuationIfApplicable(AgentRequest request)
    {
        var workspaceRoot = request.Context?.WorkspaceRoot;
        if (string.IsNullOrWhiteSpace(request.SessionId) || string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return;
        }

        var checkpoint = _investigationCheckpointStore.TryGetLatestResumable(request.SessionId, workspaceRoot);
        if (checkpoint is null)
        {
            return;
        }

        // A user stop creates a resume snapshot. A deliberate new prompt should start fresh work,
        // not resume the paused run just because similar filenames appear in the investigation.
        var resumeSnapshot = _runResumeStateStore.TryGet(request.SessionId, workspaceRoot);
        if (resumeSnapshot is not null)
        {
            var continuationPrompt = ObjectiveSanitizer.Clean(!string.IsNullOrWhiteSpace(request.Input) ? request.Input : request.OriginalInput);
            if (!LooksLikeRunContinuation(continuationPrompt))
            {
                _logger.LogInformation("New work after a stop; not resuming the paused run. sessionId={SessionId}", request.SessionId);
                return;
            }
        }

        if (!ShouldResumeInvestigation(request, checkpoint))
        {
            return;
        }

        if (!IsCompatibleWithInvestigationCheckpointScope(request, checkpoint))
        {
            return;
        }

        var sanitizedInput = ObjectiveSanitizer.Clean(!string.IsNullOrWhiteSpace(request.Input) ? request.Input : request.OriginalInput);
        // The continuation objective is built from the checkpoint and the sanitized prompt, and it
        // replaces both Input and OriginalInput. TaskType always comes from the checkpoint, while
        // TargetPath is filled only when the request had none.
        var continuationObjective = BuildInvestigationResumeObjective(checkpoint, sanitizedInput);
        request.Input = continuationObjective;
        request.OriginalInput = continuationObjective;
        request.TaskType = checkpoint.TaskType;
        request.TargetPath ??= checkpoint.TargetPath;
        // Merges the request's sections with the checkpoint's, then may replace the target file's
        // section with a freshly hydrated one.
        request.RelevantSections = HydrateCheckpointTargetContextIfAvailable(
            workspaceRoot,
            checkpoint,
            MergeSections(request.RelevantSections, checkpoint.RelevantSections));
        _logger.LogInformation(
            "Restored investigation continuation from checkpoint. sessionId={SessionId} taskType={TaskType} targetPath={TargetPath} checkpointStatus={CheckpointStatus}",
            request.SessionId,
            request.TaskType,
            request.TargetPath ?? string.Empty,
            checkpoint.Status);
    }

    /// <summary>
    /// Returns the sections unchanged when the workspace root or the normalized target is blank, or
    /// when hydration fails or yields no section.
    /// </summary>
    private IReadOnlyList<CodeContextSection> HydrateCheckpointTargetContextIfAvailable(
        string workspaceRoot,
        InvestigationCheckpointRecord checkpoint,
        IReadOnlyList<CodeContextSection> sections)
    {
        var normalizedTargetPath = NormalizePath(checkpoint.TargetPath);
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(normalizedTargetPath))
        {
            return sections;
        }

        // Preferred paths are, in order, the scoped files, the target and the checkpoint's section
        // paths, normalized and deduplicated ignoring case. OfType drops any null results from
        // NormalizePath.
        var preferredPaths = checkpoint.ScopedFiles
            .Append(normalizedTargetPath)
            .Concat(checkpoint.RelevantSections.Select(section => section.Path ?? string.Empty))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(NormalizePath)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (!_currentFileContextHydrator.TryHydrate(
                workspaceRoot,
                normalizedTargetPath,
                preferredPaths,
                out var hydratedSection,
                out _)
            || hydratedSection is null)
        {
            return sections;
        }

        // Removes any section already pointing at the target and appends the hydrated section
        // last, so the target appears exactly once.
        return sections
            .Where(section => !string.Equals(NormalizePath(section.Path), normalizedTargetPath, StringComparison.OrdinalIgnoreCase))
            .Append(hydratedSection)
            .ToArray();
    }

    /// <summary>
    /// Decides whether a request continues the checkpointed investigation. A resume from pause is
    /// accepted outright; otherwise only the Investigate stage with a non-blank sanitized prompt
    /// can qualify.
    /// </summary>
    internal static bool ShouldResumeInvestigation(AgentRequest request, InvestigationCheckpointRecord checkpoint)
    {
        if (request.ResumedFromPause)
        {
            return true;
        }

        if (request.Context.Stage != RequestStage.Investigate)
        {
            return false;
        }

        var rawInput = !string.IsNullOrWhiteSpace(request.Input) ? request.Input : request.OriginalInput;
        if (string.IsNullOrWhiteSpace(rawInput))
        {
            return false;
        }

        var sanitizedInput = ObjectiveSanitizer.Clean(rawInput);
        if (string.IsNullOrWhiteSpace(sanitizedInput))
        {
            return false;
        }

        // Continuation phrases are checked before the explicit-new-file suppression,
        // which is phrase-based and can also match inside a restated objective.
        if (InvestigationContinuationRegex.IsMatch(sanitizedInput))
        {
            return true;
        }

        if (ExplicitNewFileRegex.IsMatch(sanitizedInput))
        {
            return false;
        }

        // Matching uses only the target's file name. A target that normalizes to src/Foo/Bar.cs
        // gives Bar.cs, and a prompt like "tidy up bar.cs" matches ignoring case; a blank target
        // never matches.
        var normalizedTargetPath = NormalizePath(checkpoint.TargetPath);
        var targetFileName = !string.IsNullOrWhiteSpace(normalizedTargetPath)
            ? Path.GetFileName(normalizedTargetPath)
            : string.Empty;

        var referencesCheckpointedFile = !string.IsNullOrWhiteSpace(targetFileName)
            && sanitizedInput.Contains(targetFileName, StringComparison.OrdinalIgnoreCase);

        // An affirmation — "yes", "Go ahead", "polish it" — paired with a referential word
        // is as good as a revisit request.
        var isAffirmation = InvestigationAffirmationRegex.IsMatch(sanitizedInput);

        // A referential word plus an action word — "integrate IT", "use THESE items",
        // "use the seeded view" — continues the checkpointed work without naming a file.
        var isReferentialFollowUp = InvestigationReferentialFollowUpRegex.IsMatch(sanitizedInput);
        var isExpansionAction = InvestigationExpansionActionRegex.IsMatch(sanitizedInput);

        // Any one signal suffices: the checkpointed file is named, a referential word comes with
        // an action word, or an affirmation comes with a referential word. An affirmation alone,
        // or an action word alone, is not enough.
        return referencesCheckpointedFile
            || (isReferentialFollowUp && isExpansionAction)
            || (isAffirmation && isReferentialFollowUp);
    }
}
