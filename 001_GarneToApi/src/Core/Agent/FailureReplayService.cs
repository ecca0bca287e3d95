/*
 * Records agent runs that failed or look unusual as in-memory replay bundles, then lets callers
 * fetch, list, replay and export them. Capture decides whether a run qualifies, gathers the
 * touched paths, plan, edits, diagnostics and an optional on-disk file snapshot, and stores the
 * bundle in a case-insensitive dictionary that is trimmed to global and per-session caps. Replay
 * rebuilds a dry-run request from the bundle and runs it through a freshly scoped orchestrator, or
 * it runs only validation, either against the live workspace or against the snapshot written to a
 * temporary folder. The replay outcome is then compared field by field with the outcome stored at
 * capture. Export produces JSON and/or CSV artifacts and passes free text through the policy
 * service's redaction.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Repository;
using IValidationLoopService = GarneTo.Api.Core.Agent.IValidationLoopService;

namespace GarneTo.Api.Core.Agent;

public sealed class FailureReplayService : IFailureReplayService
{
    /// <summary>
    /// Key used whenever a request has no usable session id, so every session-less capture shares
    /// one group for the per-session cap and for session filters.
    /// </summary>
    private const string AnonymousSessionId = "__anonymous__";

    /// <summary>
    /// Used only for the JSON export artifact; indentation keeps exported bundles readable when
    /// opened by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonExportOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Read once from IOptions when the service is constructed, so every enabled flag and limit
    /// below comes from that single value.
    /// </summary>
    private readonly FailureReplayOptions _options;
    private readonly IAgentPolicyControlService _policyControlService;
    private readonly IAgentAuditTrailService _auditTrailService;
    private readonly IRepositoryIndexService _repositoryIndexService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<FailureReplayService> _logger;
    /// <summary>
    /// Capture takes this lock so that inserting a bundle and trimming the store run as one step;
    /// readers such as GetBundle, ListBundles and export enumerate the concurrent dictionary
    /// without it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Keys are bundle ids compared ignoring case, so an id looked up in upper case still finds a
    /// bundle stored under the lower-case hex Guid form.
    /// </summary>
    private readonly ConcurrentDictionary<string, FailureReplayBundle> _bundles = new(StringComparer.OrdinalIgnoreCase);

    public FailureReplayService(
        IOptions<FailureReplayOptions> options,
        IAgentPolicyControlService policyControlService,
        IAgentAuditTrailService auditTrailService,
        IRepositoryIndexService repositoryIndexService,
        IServiceScopeFactory scopeFactory,
        ILogger<FailureReplayService> logger)
    {
        _options = options.Value;
        _policyControlService = policyControlService;
        _auditTrailService = auditTrailService;
        _repositoryIndexService = repositoryIndexService;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Checked by Capture, ReplayAsync and Export; Capture quietly returns null when it is off,
    /// while the other two throw.
    /// </summary>
    public bool IsEnabled => _options.Enabled;

    /// <summary>
    /// Returns null when capture is off, the response is null, or the run is neither a failure nor
    /// interesting under the enabled flags; otherwise it builds, stores and returns a new bundle.
    /// The request may be null, in which case request-derived fields fall back to defaults.
    /// </summary>
    public FailureReplayBundle? Capture(
        AgentRequest request,
        AgentResponse response,
        string? taskId = null,
        string? taskType = null,
        string? failureReason = null,
        bool force = false)
    {
        if (!IsEnabled || response is null)
        {
            return null;
        }

        // Each non-empty reason in this list marks the run as interesting, independently of
        // whether it failed.
        var interestingReasons = EvaluateInterestingReasons(response);
        // Picks the first non-blank value in this order: the caller's reason, response.Error, then
        // response.Content only when the response type is "error". For example, no caller reason,
        // no Error, Type "error" and Content "boom" gives "boom"; the result is trimmed and is an
        // empty string when nothing matches.
        var computedFailureReason = FirstNonEmpty(failureReason, response.Error, string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase) ? response.Content : null);
        // A response typed "error" counts as a failure even when no reason text could be found.
        var isFailure = !string.IsNullOrWhiteSpace(computedFailureReason)
            || string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase);
        var isInteresting = interestingReasons.Count > 0;

        // force skips the CaptureOnFailure and CaptureOnInterestingRun flags, but not the
        // IsEnabled check made above.
        var shouldCapture = force
            || (isFailure && _options.CaptureOnFailure)
            || (isInteresting && _options.CaptureOnInterestingRun);

        if (!shouldCapture)
        {
            return null;
        }

        // A blank or missing session id becomes the anonymous key; otherwise the id is trimmed.
        var sessionId = ResolveSessionId(request?.SessionId);
        var scope = BuildScope(request, response);
        var plan = BuildPlan(request, response);
        // Copies the request's diagnostics with normalized file paths, or an empty list when there
        // is no request or it has no diagnostics.
        var diagnostics = CloneDiagnostics(request?.Diagnostics ?? Array.Empty<WorkspaceDiagnostic>());
        var edits = BuildEdits(response);
        // Reads files from disk as they are when Capture runs, using the union of scope, plan and
        // edit paths computed just above.
        var snapshot = CaptureSnapshot(scope, plan, edits);

        // No canonical request is stored when the request is null; replay then relies on the plain
        // request snapshot.
        var canonicalRequest = request is null ? null : CanonicalRequestEnvelopeAdapter.FromRequest(request);
        // Prefers the canonical envelope already carried by the response and only builds one from
        // the response when it is absent.
        var canonicalResponse = response.Canonical ?? CanonicalResponseEnvelopeAdapter.FromAgentResponse(response);

        // The provider is "local" only when the request asked for local execution; otherwise a
        // fixed remote provider name is stored and the model stays null. PolicyMode falls back
        // from the response policy to the request mode and then to "unspecified". The failure
        // reason is redacted before storage, while ErrorType is classified from the unredacted
        // text. TaskType prefers the caller's value, then the request's, then "unknown".
        var bundle = new FailureReplayBundle
        {
            BundleId = Guid.NewGuid().ToString("N"),
            SessionId = sessionId,
            TaskId = string.IsNullOrWhiteSpace(taskId) ? null : taskId.Trim(),
            TaskType = string.IsNullOrWhiteSpace(taskType) ? (request?.TaskType?.ToString() ?? "unknown") : taskType.Trim(),
            CapturedAtUtc = DateTimeOffset.UtcNow,
            Prompt = BuildPrompt(request),
            Scope = scope,
            Plan = plan,
            Diagnostics = diagnostics,
            Edits = edits,
            ModelConfig = new FailureReplayModelConfig
            {
                Provider = request?.UseLocal == true ? "local" : "deepseek",
                Model = null,
                TaskType = request?.TaskType,
                ExecutionMode = request?.ExecutionMode,
                UseLocal = request?.UseLocal ?? false,
                Stream = request?.Stream ?? false
            },
            PolicyMode = response.ExecutionPolicy?.Mode.ToString()
                ?? request?.ExecutionMode?.ToString()
                ?? "unspecified",
            Failure = new FailureReplayFailureInfo
            {
                IsFailure = isFailure,
                Reason = SanitizeText(computedFailureReason),
                ErrorType = AgentTelemetryClassifier.ClassifyParseFailure(computedFailureReason),
                IsInteresting = isInteresting,
                InterestingReasons = interestingReasons
            },
            OriginalRequest = BuildRequestSnapshot(request),
            OriginalResult = MapRunResult(response),
            CanonicalRequest = canonicalRequest,
            CanonicalResponse = canonicalResponse,
            Snapshot = snapshot
        };

        // Insertion and trimming share the lock so concurrent captures cannot trim against a
        // half-updated store.
        lock (_sync)
        {
            // Each bundle gets a new Guid id, so this indexer assignment adds an entry rather than
            // replacing one.
            _bundles[bundle.BundleId] = bundle;
            // Trimming removes the oldest entries by CapturedAtUtc; the bundle returned below is
            // still handed back to the caller even if trimming drops older bundles from the same
            // session.
            TrimBundles();
        }

        _logger.LogInformation(
            "Failure replay bundle captured. bundleId={BundleId} sessionId={SessionId} taskType={TaskType} failure={IsFailure} interesting={IsInteresting}",
            bundle.BundleId,
            bundle.SessionId,
            bundle.TaskType,
            bundle.Failure.IsFailure,
            bundle.Failure.IsInteresting);

        return bundle;
    }

    /// <summary>
    /// Trims the id before the case-insensitive lookup and returns null for blank or unknown ids
    /// instead of throwing.
    /// </summary>
    public FailureReplayBundle? GetBundle(string? bundleId)
    {
        if (string.IsNullOrWhiteSpace(bundleId))
        {
            return null;
        }

        return _bundles.TryGetValue(bundleId.Trim(), out var bundle)
            ? bundle
            : null;
    }

    /// <summary>
    /// A blank sessionId means no filter at all, so anonymous bundles are listed alone only by
    /// passing the anonymous key itself. Results are newest first, and the reason shown is the one
    /// already redacted at capture.
    /// </summary>
    public IReadOnlyList<FailureReplayBundleSummary> ListBundles(string? sessionId = null)
    {
        IEnumerable<FailureReplayBundle> bundles = _bundles.Values;
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            // Normalizing here matches how Capture stored the id, so surrounding spaces in the
            // filter do not hide bundles.
            var normalizedSessionId = ResolveSessionId(sessionId);
            bundles = bundles.Where(bundle => string.Equals(bundle.SessionId, normalizedSessionId, StringComparison.OrdinalIgnoreCase));
        }

        return bundles
            .OrderByDescending(bundle => bundle.CapturedAtUtc)
            .Select(bundle => new FailureReplayBundleSummary
            {
                BundleId = bundle.BundleId,
                SessionId = bundle.SessionId,
                TaskType = bundle.TaskType,
                CapturedAtUtc = bundle.CapturedAtUtc,
                IsFailure = bundle.Failure.IsFailure,
                IsInteresting = bundle.Failure.IsInteresting,
                FailureReason = bundle.Failure.Reason
            })
            .ToArray();
    }

    /// <summary>
    /// Throws when replay is off or the bundle id is unknown, then runs the chosen replay mode and
    /// compares its result with the OriginalResult recorded at capture time.
    /// </summary>
    public async Task<FailureReplayRunResponse> ReplayAsync(FailureReplayRunRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Failure replay is disabled.");
        }

        var bundle = GetBundle(request.BundleId);
        if (bundle is null)
        {
            throw new InvalidOperationException($"Replay bundle '{request.BundleId}' was not found.");
        }

        // ValidationOnly only rebuilds and tests files; the other three modes go through the
        // orchestrator and differ only in how BuildReplayRequest shapes the request.
        var replayResult = request.Mode switch
        {
            FailureReplayMode.ValidationOnly => await ReplayValidationAsync(bundle, request.Target, cancellationToken),
            FailureReplayMode.PlanningOnly => await ReplayAgentAsync(bundle, request.Mode, request.Target, cancellationToken),
            FailureReplayMode.ExecutionOnly => await ReplayAgentAsync(bundle, request.Mode, request.Target, cancellationToken),
            FailureReplayMode.FullRun => await ReplayAgentAsync(bundle, request.Mode, request.Target, cancellationToken),
            _ => throw new InvalidOperationException($"Unsupported replay mode: {request.Mode}.")
        };

        // The original side is always the result stored at capture, so repeated replays of one
        // bundle are each compared with the same baseline.
        var divergence = ComputeDivergence(bundle.OriginalResult, replayResult);
        return new FailureReplayRunResponse
        {
            BundleId = bundle.BundleId,
            Mode = request.Mode,
            Target = request.Target,
            OriginalResult = bundle.OriginalResult,
            ReplayResult = replayResult,
            Divergence = divergence
        };
    }

    /// <summary>
    /// Throws when replay is off. An empty Formats list defaults to JSON only, repeated formats
    /// yield one artifact each, and format values other than Json and Csv add nothing. BundleCount
    /// reports the selected bundles whatever the formats produced.
    /// </summary>
    public FailureReplayExportResponse Export(FailureReplayExportRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Failure replay is disabled.");
        }

        var bundles = SelectBundlesForExport(request);
        var formats = request.Formats.Count == 0
            ? new[] { FailureReplayExportFormat.Json }
            : request.Formats.Distinct().ToArray();

        // The capacity is only an initial size; the list grows if more artifacts are added.
        var artifacts = new List<FailureReplayExportArtifact>(4);
        foreach (var format in formats)
        {
            switch (format)
            {
                case FailureReplayExportFormat.Json:
                    {
                        // Each bundle is rebuilt with its text redacted, and file snapshots are
                        // included only when the request asks for them.
                        var exportBundles = bundles
                            .Select(bundle => SanitizeBundle(bundle, request.IncludeSnapshots))
                            .ToArray();
                        artifacts.Add(new FailureReplayExportArtifact
                        {
                            Format = FailureReplayExportFormat.Json,
                            Name = "failure-replay-bundles.json",
                            ContentType = "application/json",
                            Content = JsonSerializer.Serialize(exportBundles, JsonExportOptions)
                        });
                        break;
                    }
                case FailureReplayExportFormat.Csv:
                    // The CSV is built from the stored bundles directly; BuildBundlesCsv redacts
                    // the only free-text column itself.
                    artifacts.Add(new FailureReplayExportArtifact
                    {
                        Format = FailureReplayExportFormat.Csv,
                        Name = "failure-replay-bundles.csv",
                        ContentType = "text/csv",
                        Content = BuildBundlesCsv(bundles)
                    });
                    break;
            }
        }

        return new FailureReplayExportResponse
        {
            BundleCount = bundles.Count,
            Exports = artifacts
        };
    }

    /// <summary>
    /// Builds a dry-run request from the bundle and runs it through an orchestrator resolved in its
    /// own DI scope, timing the whole call.
    /// </summary>
    private async Task<FailureReplayRunResult> ReplayAgentAsync(
        FailureReplayBundle bundle,
        FailureReplayMode mode,
        FailureReplayTarget target,
        CancellationToken cancellationToken)
    {
        var replayRequest = BuildReplayRequest(bundle, mode, target);

        // Execution-only requires a concrete prior plan contract.
        if (mode == FailureReplayMode.ExecutionOnly && replayRequest.Steps.Count == 0)
        {
            // Returned without contacting the orchestrator, so this result has zero latency and
            // zero tokens; the divergence check then compares it with the original like any other
            // result.
            return new FailureReplayRunResult
            {
                Success = false,
                ResponseType = "error",
                FailureReason = "Replay bundle does not contain plan steps for execution-only replay.",
                Files = Array.Empty<string>(),
                PlanStepCount = 0,
                EditCount = 0,
                BuildPassed = null,
                TestsPassed = null,
                PromptTokens = 0,
                CompletionTokens = 0,
                Retries = 0,
                LatencyMs = 0,
                RequiresExplicitReview = false
            };
        }

        // A fresh scope per replay lets scoped services such as the orchestrator be resolved from
        // this long-lived service and disposed when the method returns.
        using var scope = _scopeFactory.CreateScope();
        var orchestrator = scope.ServiceProvider.GetRequiredService<IAgentOrchestrator>();
        var stopwatch = Stopwatch.StartNew();
        // Streaming is always off on replay requests, so the orchestrator's full response is
        // awaited here in one piece.
        var response = await orchestrator.RunAsync(replayRequest, null, cancellationToken);
        stopwatch.Stop();

        // The measured wall time replaces the latency reported in the response metadata.
        return MapRunResult(response, stopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// Validates the union of scope paths and edit paths, either in the live workspace or in a
    /// temporary copy of the snapshot, and reports build and test results without any model call.
    /// </summary>
    private async Task<FailureReplayRunResult> ReplayValidationAsync(FailureReplayBundle bundle, FailureReplayTarget target, CancellationToken cancellationToken)
    {
        var changedFiles = bundle.Scope
            .Concat(bundle.Edits.Select(edit => edit.TargetPath))
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // With nothing to validate, the replay reports success with build and tests marked passed,
        // without running any tool.
        if (changedFiles.Length == 0)
        {
            return new FailureReplayRunResult
            {
                Success = true,
                ResponseType = "validation",
                FailureReason = null,
                Files = Array.Empty<string>(),
                PlanStepCount = 0,
                EditCount = 0,
                BuildPassed = true,
                TestsPassed = true,
                PromptTokens = 0,
                CompletionTokens = 0,
                Retries = 0,
                LatencyMs = 0,
                RequiresExplicitReview = false
            };
        }

        // The scope lives until the method returns, so services resolved from it stay usable
        // across both branches below.
        using var scope = _scopeFactory.CreateScope();
        var stopwatch = Stopwatch.StartNew();

        ValidationSummary? validationSummary;
        TestSummary? testSummary;

        // The snapshot branch is taken only for the OriginalSnapshot target and only when the
        // bundle actually captured files; otherwise validation and tests run on the live
        // workspace.
        if (target == FailureReplayTarget.OriginalSnapshot && bundle.Snapshot?.Files is { Count: > 0 })
        {
            var snapshotResult = await RunValidationAgainstSnapshotAsync(scope.ServiceProvider, bundle.Snapshot, changedFiles, cancellationToken);
            validationSummary = snapshotResult.Validation;
            testSummary = snapshotResult.Tests;
        }
        else
        {
            var validationLoopService = scope.ServiceProvider.GetRequiredService<IValidationLoopService>();
            var testRunner = scope.ServiceProvider.GetRequiredService<ITestRunner>();

            validationSummary = await validationLoopService.ValidateAsync(changedFiles, cancellationToken);
            testSummary = await testRunner.RunAsync(changedFiles, cancellationToken);
        }

        stopwatch.Stop();

        // A missing summary counts as passed, so a null test summary does not make the replay
        // fail.
        var buildPassed = validationSummary?.Success ?? true;
        var testsPassed = testSummary?.Success ?? true;
        // A build failure takes precedence: when both validation and tests fail, the reason is the
        // first validation error message, or "Validation failed." when there is none.
        var failureReason = buildPassed
            ? testsPassed ? null : testSummary?.Failures.FirstOrDefault()?.Message ?? "Tests failed."
            : validationSummary?.Errors.FirstOrDefault()?.Message ?? "Validation failed.";

        // Success treats missing tests as passed, while TestsPassed keeps the raw summary value,
        // so the snapshot path, which runs no tests, reports TestsPassed as null.
        return new FailureReplayRunResult
        {
            Success = buildPassed && testsPassed,
            ResponseType = "validation",
            FailureReason = failureReason,
            Files = changedFiles,
            PlanStepCount = 0,
            EditCount = 0,
            BuildPassed = buildPassed,
            TestsPassed = testSummary?.Success,
            PromptTokens = 0,
            CompletionTokens = 0,
            Retries = 0,
            LatencyMs = stopwatch.ElapsedMilliseconds,
            RequiresExplicitReview = false
        };
    }

    /// <summary>
    /// Writes the snapshot's existing files into a unique temporary folder, points a newly built
    /// validation loop at that folder through an inline index, validates the changed files there,
    /// and deletes the folder afterwards. Tests are not run in this path, so the second tuple item
    /// is always null.
    /// </summary>
    private static async Task<(ValidationSummary Validation, TestSummary? Tests)> RunValidationAgainstSnapshotAsync(
        IServiceProvider serviceProvider,
        FailureReplaySnapshotInfo snapshot,
        IReadOnlyList<string> changedFiles,
        CancellationToken cancellationToken)
    {
        // The Guid in the folder name keeps concurrent replays from writing into the same folder.
        var tempRoot = Path.Combine(Path.GetTempPath(), $"GarneTo-ReplaySnapshot-{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempRoot);

        try
        {
            foreach (var file in snapshot.Files)
            {
                var normalizedPath = NormalizePath(file.Path);
                // Files that did not exist at capture time are not recreated, so validation sees
                // them as absent.
                if (string.IsNullOrWhiteSpace(normalizedPath) || !file.Existed)
                {
                    continue;
                }

                // GetFullPath resolves any ".." segments, so a stored path such as "../x.cs" ends
                // up outside the temporary root and is rejected by the check below.
                var target = Path.GetFullPath(Path.Combine(tempRoot, normalizedPath.Replace('/', Path.DirectorySeparatorChar)));
                if (!IsUnderRoot(Path.GetFullPath(tempRoot), target))
                {
                    continue;
                }

                // Nested paths such as "src/a/b.cs" need their folders created before the write.
                var parent = Path.GetDirectoryName(target);
                if (!string.IsNullOrWhiteSpace(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                // Files too large to store in the snapshot have null content and are written as
                // empty files.
                await File.WriteAllTextAsync(target, file.Content ?? string.Empty, cancellationToken);
            }

            // The inline index lists every file marked as existing, with its extension as the file
            // type and no symbols, imports, dependencies or edges.
            var indexSnapshot = new RepositoryIndexSnapshot
            {
                RootPath = tempRoot,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                Files = snapshot.Files
                    .Where(file => file.Existed)
                    .Select(file => new RepositoryIndexFileEntry
                    {
                        Path = NormalizePath(file.Path),
                        FileType = Path.GetExtension(file.Path).TrimStart('.').ToLowerInvariant(),
                        Symbols = Array.Empty<string>(),
                        Imports = Array.Empty<string>(),
                        DependsOn = Array.Empty<string>()
                    })
                    .ToArray(),
                Symbols = Array.Empty<RepositoryGraphSymbolEntry>(),
                Edges = Array.Empty<RepositoryGraphEdgeEntry>()
            };

            // Building the runner and loop by hand, instead of resolving them, is what makes
            // validation use the temporary root rather than the registered repository index.
            var repositoryIndex = new InlineRepositoryIndexService(indexSnapshot);
            var executor = serviceProvider.GetRequiredService<IValidationCommandExecutor>();
            var parser = serviceProvider.GetRequiredService<IValidationDiagnosticParser>();
            var options = serviceProvider.GetRequiredService<IOptions<ValidationLoopOptions>>();
            var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
            var runner = new ValidationRunner(
                repositoryIndex,
                executor,
                parser,
                options,
                loggerFactory.CreateLogger<ValidationRunner>());
            // Safety options are optional here; GetService returns null when they are not
            // registered.
            var safetyOptions = serviceProvider.GetService<IOptions<AgentSafetyOptions>>();
            var validationService = new ValidationLoopService(
                runner,
                options,
                loggerFactory.CreateLogger<ValidationLoopService>(),
                safetyOptions);

            var validation = await validationService.ValidateAsync(changedFiles, cancellationToken);
            return (validation, null);
        }
        finally
        {
            // Cleanup runs even when validation throws; a delete failure is swallowed so it cannot
            // hide the validation outcome or exception.
            try
            {
                Directory.Delete(tempRoot, true);
            }
            catch
            {
                // Ignore best-effort cleanup failures.
            }
        }
    }

    /// <summary>
    /// Serves a fixed snapshot to the validation runner; refreshing does nothing, so the index
    /// keeps pointing at the temporary folder for the whole run.
    /// </summary>
    private sealed class InlineRepositoryIndexService : IRepositoryIndexService
    {
        private readonly RepositoryIndexSnapshot _snapshot;

        public InlineRepositoryIndexService(RepositoryIndexSnapshot snapshot)
        {
            _snapshot = snapshot;
        }

        public RepositoryIndexSnapshot GetSnapshot() => _snapshot;

        public Task RefreshAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Rebuilds an agent request from the stored bundle and then reshapes it for the replay mode.
    /// Every request produced here has streaming off and ExecutionMode DryRunOnly, and uses a
    /// session id derived from the bundle id so the replay stays out of the original session.
    /// </summary>
    private AgentRequest BuildReplayRequest(FailureReplayBundle bundle, FailureReplayMode mode, FailureReplayTarget target)
    {
        // For the OriginalSnapshot target, stored file contents become context sections covering
        // the whole file; EndLine is the newline count plus one, so "a\nb" gives 2 and "a\nb\n"
        // gives 3. Files with no stored content are left out, and with no usable snapshot the
        // original request's sections are used.
        var sections = target == FailureReplayTarget.OriginalSnapshot && bundle.Snapshot?.Files is { Count: > 0 }
            ? bundle.Snapshot.Files
                .Where(file => file.Existed && !string.IsNullOrWhiteSpace(file.Content))
                .Select(file => new CodeContextSection
                {
                    Path = NormalizePath(file.Path),
                    Purpose = "snapshot",
                    StartLine = 1,
                    EndLine = Math.Max(1, file.Content!.Count(ch => ch == '\n') + 1),
                    Content = file.Content!,
                    Members = Array.Empty<CodeContextMember>()
                })
                .ToArray()
            : Array.Empty<CodeContextSection>();

        // The input prefers the canonical user input and falls back to the request snapshot;
        // OriginalInput keeps the stored original input when it is not blank.
        var request = new AgentRequest
        {
            Input = string.IsNullOrWhiteSpace(bundle.CanonicalRequest?.UserInput)
                ? bundle.OriginalRequest.Input
                : bundle.CanonicalRequest.UserInput,
            OriginalInput = string.IsNullOrWhiteSpace(bundle.OriginalRequest.OriginalInput)
                ? bundle.CanonicalRequest?.UserInput ?? bundle.OriginalRequest.Input
                : bundle.OriginalRequest.OriginalInput,
            SessionId = $"replay-{bundle.BundleId}",
            Stream = false,
            UseLocal = bundle.ModelConfig.UseLocal,
            TaskType = bundle.CanonicalRequest?.ResolvedTaskType ?? bundle.ModelConfig.TaskType.GetValueOrDefault(),
            TargetPath = ResolveReplayTargetPath(bundle),
            Context = bundle.OriginalRequest.Context ?? new AgentRequestContext(),
            RelevantSections = sections.Length > 0 ? sections : bundle.OriginalRequest.RelevantSections,
            Steps = bundle.OriginalRequest.Steps,
            Diagnostics = CloneDiagnostics(bundle.Diagnostics),
            ExecutionMode = ExecutionPolicyMode.DryRunOnly
        };

        // PlanningOnly asks for a fresh plan with no steps, ExecutionOnly runs in agent mode at
        // the execute stage with the captured plan (or the original request steps when the plan is
        // empty), and FullRun keeps the base request as built. Any other mode, including
        // ValidationOnly, returns the base request unchanged.
        return mode switch
        {
            FailureReplayMode.PlanningOnly => new AgentRequest
            {
                Input = request.Input,
                OriginalInput = request.OriginalInput,
                SessionId = request.SessionId,
                Stream = false,
                UseLocal = request.UseLocal,
                TaskType = TaskType.Plan,
                TargetPath = request.TargetPath,
                Context = new AgentRequestContext
                {
                    Mode = AgentMode.Ask,
                    Stage = RequestStage.Plan,
                    IdeAction = request.Context.IdeAction
                },
                RelevantSections = request.RelevantSections,
                Steps = Array.Empty<PlanStep>(),
                Diagnostics = request.Diagnostics,
                ExecutionMode = ExecutionPolicyMode.DryRunOnly
            },
            FailureReplayMode.ExecutionOnly => new AgentRequest
            {
                Input = request.Input,
                OriginalInput = request.OriginalInput,
                SessionId = request.SessionId,
                Stream = false,
                UseLocal = request.UseLocal,
                TaskType = TaskType.Plan,
                TargetPath = request.TargetPath,
                Context = new AgentRequestContext
                {
                    Mode = AgentMode.Agent,
                    Stage = RequestStage.Execute,
                    IdeAction = request.Context.IdeAction
                },
                RelevantSections = request.RelevantSections,
                Steps = bundle.Plan.Count > 0 ? bundle.Plan : request.Steps,
                Diagnostics = request.Diagnostics,
                ExecutionMode = ExecutionPolicyMode.DryRunOnly
            },
            FailureReplayMode.FullRun => new AgentRequest
            {
                Input = request.Input,
                OriginalInput = request.OriginalInput,
                SessionId = request.SessionId,
                Stream = false,
                UseLocal = request.UseLocal,
                TaskType = request.TaskType,
                TargetPath = request.TargetPath,
                Context = request.Context,
                RelevantSections = request.RelevantSections,
                Steps = request.Steps,
                Diagnostics = request.Diagnostics,
                ExecutionMode = ExecutionPolicyMode.DryRunOnly
            },
            _ => request
        };
    }

    /// <summary>
    /// Tries, in order, the original request's target path as stored, the canonical active file,
    /// the first non-blank canonical resolved file, and finally the first scope entry; with an
    /// empty scope that last step yields null.
    /// </summary>
    private static string ResolveReplayTargetPath(FailureReplayBundle bundle)
    {
        if (!string.IsNullOrWhiteSpace(bundle.OriginalRequest.TargetPath))
        {
            return bundle.OriginalRequest.TargetPath!;
        }

        if (!string.IsNullOrWhiteSpace(bundle.CanonicalRequest?.Scope.ActiveFile))
        {
            return NormalizePath(bundle.CanonicalRequest.Scope.ActiveFile);
        }

        var scoped = bundle.CanonicalRequest?.Scope.ResolvedFiles.FirstOrDefault(file => !string.IsNullOrWhiteSpace(file));
        if (!string.IsNullOrWhiteSpace(scoped))
        {
            return NormalizePath(scoped);
        }

        return bundle.Scope.FirstOrDefault()!;
    }

    /// <summary>
    /// Turns an agent response into the comparable result shape. Success means any response type
    /// other than "error", and a failure reason is recorded only for error responses (Error first,
    /// then Content). Files are normalized and deduplicated, negative metrics are clamped to zero,
    /// and a measured latency replaces the one in the metadata.
    /// </summary>
    private static FailureReplayRunResult MapRunResult(AgentResponse response, long? measuredLatencyMs = null)
    {
        var failureReason = string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase)
            ? FirstNonEmpty(response.Error, response.Content)
            : null;

        return new FailureReplayRunResult
        {
            Success = !string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase),
            ResponseType = response.Type,
            FailureReason = failureReason,
            Files = (response.Files ?? Array.Empty<string>())
                .Select(NormalizePath)
                .Where(file => !string.IsNullOrWhiteSpace(file))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            PlanStepCount = response.Steps?.Count ?? response.Plan.Count,
            EditCount = response.Results?.Count ?? 0,
            BuildPassed = response.Validation?.Success,
            TestsPassed = response.Tests?.Success,
            PromptTokens = Math.Max(0, response.Metadata.PromptTokensUsed),
            CompletionTokens = Math.Max(0, response.Metadata.CompletionTokensUsed),
            Retries = Math.Max(0, response.Metadata.RetryCount),
            LatencyMs = measuredLatencyMs ?? Math.Max(0, response.Metadata.ExecutionTime),
            RequiresExplicitReview = response.RequiresExplicitReview || response.PatchQuality?.RequiresExplicitReview == true
        };
    }

    /// <summary>
    /// Compares nine outcome fields and records each change in both lists; token counts, retries
    /// and latency are not compared, so runs that differ only in those report no divergence. For
    /// example, original Success false and replay Success true adds "success" with the text
    /// "Success changed from False to True."
    /// </summary>
    private FailureReplayDivergenceSummary ComputeDivergence(FailureReplayRunResult original, FailureReplayRunResult replay)
    {
        var reasons = new List<string>();
        var changedFields = new List<string>();

        if (original.Success != replay.Success)
        {
            changedFields.Add("success");
            reasons.Add($"Success changed from {original.Success} to {replay.Success}.");
        }

        if (!string.Equals(original.ResponseType, replay.ResponseType, StringComparison.OrdinalIgnoreCase))
        {
            changedFields.Add("responseType");
            reasons.Add($"Response type changed from '{original.ResponseType}' to '{replay.ResponseType}'.");
        }

        // Reasons are trimmed and compared case-sensitively, and null, empty and whitespace all
        // count as the same empty reason.
        if (!string.Equals(NormalizeText(original.FailureReason), NormalizeText(replay.FailureReason), StringComparison.Ordinal))
        {
            changedFields.Add("failureReason");
            reasons.Add("Failure reason changed.");
        }

        // Nullable comparison, so null against false counts as a change in the build outcome.
        if (original.BuildPassed != replay.BuildPassed)
        {
            changedFields.Add("buildPassed");
            reasons.Add($"Build outcome changed from {original.BuildPassed?.ToString() ?? "null"} to {replay.BuildPassed?.ToString() ?? "null"}.");
        }

        if (original.TestsPassed != replay.TestsPassed)
        {
            changedFields.Add("testsPassed");
            reasons.Add($"Test outcome changed from {original.TestsPassed?.ToString() ?? "null"} to {replay.TestsPassed?.ToString() ?? "null"}.");
        }

        // Compared as sets after normalizing, so order, duplicates, letter case and leading
        // slashes do not count as divergence.
        if (!SetEquals(original.Files, replay.Files))
        {
            changedFields.Add("files");
            reasons.Add("Changed file set diverged.");
        }

        if (original.PlanStepCount != replay.PlanStepCount)
        {
            changedFields.Add("planStepCount");
            reasons.Add($"Plan step count changed from {original.PlanStepCount} to {replay.PlanStepCount}.");
        }

        if (original.EditCount != replay.EditCount)
        {
            changedFields.Add("editCount");
            reasons.Add($"Edit count changed from {original.EditCount} to {replay.EditCount}.");
        }

        if (original.RequiresExplicitReview != replay.RequiresExplicitReview)
        {
            changedFields.Add("requiresExplicitReview");
            reasons.Add("Explicit review requirement changed.");
        }

        return new FailureReplayDivergenceSummary
        {
            HasDivergence = reasons.Count > 0,
            Reasons = reasons,
            ChangedFields = changedFields
        };
    }

    /// <summary>
    /// Returns null when snapshots are off, the indexed root is missing or no path remains. It
    /// keeps at most max(1, MaxSnapshotFiles) paths, taken in order from scope, plan and edits, so
    /// the sorted scope entries are kept before plan and edit paths.
    /// </summary>
    private FailureReplaySnapshotInfo? CaptureSnapshot(IReadOnlyList<string> scope, IReadOnlyList<PlanStep> plan, IReadOnlyList<FailureReplayEditRecord> edits)
    {
        if (!_options.CaptureSnapshot)
        {
            return null;
        }

        var repositorySnapshot = _repositoryIndexService.GetSnapshot();
        var rootPath = repositorySnapshot.RootPath;
        if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
        {
            return null;
        }

        // Distinct runs before Take, so a path repeated in scope and plan uses only one slot of
        // the file cap.
        var paths = scope
            .Concat(plan.Select(step => step.TargetPath))
            .Concat(edits.Select(edit => edit.TargetPath))
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, _options.MaxSnapshotFiles))
            .ToArray();

        if (paths.Length == 0)
        {
            return null;
        }

        var fullRoot = Path.GetFullPath(rootPath);
        var files = new List<FailureReplayFileSnapshot>(paths.Length);
        foreach (var path in paths)
        {
            // GetFullPath resolves ".." segments, and the root check below skips any path that
            // would leave the repository.
            var absolutePath = Path.GetFullPath(Path.Combine(fullRoot, path.Replace('/', Path.DirectorySeparatorChar)));
            if (!IsUnderRoot(fullRoot, absolutePath))
            {
                continue;
            }

            // Missing files are still recorded, with an empty hash, so a replay can tell that the
            // file did not exist at capture time.
            if (!File.Exists(absolutePath))
            {
                files.Add(new FailureReplayFileSnapshot
                {
                    Path = path,
                    Existed = false,
                    Sha256 = string.Empty,
                    Content = null
                });
                continue;
            }

            var info = new FileInfo(absolutePath);
            // The size cap never drops below 1000 bytes; larger files keep only their hash, so
            // they can be compared but not restored.
            if (info.Length > Math.Max(1_000, _options.MaxSnapshotFileBytes))
            {
                files.Add(new FailureReplayFileSnapshot
                {
                    Path = path,
                    Existed = true,
                    Sha256 = ComputeSha256(absolutePath),
                    Content = null
                });
                continue;
            }

            // The hash is computed from the raw file bytes, while Content holds the decoded text.
            var content = File.ReadAllText(absolutePath);
            files.Add(new FailureReplayFileSnapshot
            {
                Path = path,
                Existed = true,
                Sha256 = ComputeSha256(absolutePath),
                Content = content
            });
        }

        // Files are sorted by path before joining "path:hash:existed" entries with "|", so the
        // root hash does not depend on the order the paths were gathered.
        var rootHashInput = string.Join("|", files.OrderBy(file => file.Path, StringComparer.OrdinalIgnoreCase)
            .Select(file => $"{file.Path}:{file.Sha256}:{file.Existed}"));
        var rootHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rootHashInput)));

        return new FailureReplaySnapshotInfo
        {
            CapturedAtUtc = DateTimeOffset.UtcNow,
            RootHash = rootHash,
            Files = files
        };
    }

    /// <summary>
    /// Appending a separator before the prefix test stops a sibling such as "/tmp/rootX/a" from
    /// matching root "/tmp/root"; the comparison is ordinal and case-sensitive, and the root itself
    /// does not count as under itself.
    /// </summary>
    private static bool IsUnderRoot(string fullRoot, string fullPath)
    {
        var prefix = Path.EndsInDirectorySeparator(fullRoot) ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(prefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Hashes the file as a stream and returns the digest as upper-case hex.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(stream);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Collects up to six labels that mark a run as worth keeping even without a failure: explicit
    /// review, retries, failed validation, failed tests, a conflict, and a non-error reply that
    /// reports no changes.
    /// </summary>
    private static IReadOnlyList<string> EvaluateInterestingReasons(AgentResponse response)
    {
        var reasons = new List<string>();

        if (response.RequiresExplicitReview || response.PatchQuality?.RequiresExplicitReview == true)
        {
            reasons.Add("explicit_review_required");
        }

        if (response.Metadata.RetryCount > 0)
        {
            reasons.Add("retry_occurred");
        }

        if (response.Validation is not null && !response.Validation.Success)
        {
            reasons.Add("validation_failed");
        }

        if (response.Tests is not null && !response.Tests.Success)
        {
            reasons.Add("tests_failed");
        }

        if (response.Conflict is not null)
        {
            reasons.Add("conflict_detected");
        }

        // The no-changes label applies only to non-error responses whose content contains the
        // phrase, compared ignoring case.
        if (!string.Equals(response.Type, "error", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(response.Content)
            && response.Content.Contains("No changes were necessary", StringComparison.OrdinalIgnoreCase))
        {
            reasons.Add("no_changes_result");
        }

        return reasons.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// A null request yields a default snapshot, so replay code can read its fields without null
    /// checks; steps and sections are copied through the clone helpers.
    /// </summary>
    private static FailureReplayRequestSnapshot BuildRequestSnapshot(AgentRequest? request)
    {
        if (request is null)
        {
            return new FailureReplayRequestSnapshot();
        }

        return new FailureReplayRequestSnapshot
        {
            Input = request.Input ?? string.Empty,
            OriginalInput = request.OriginalInput ?? string.Empty,
            TargetPath = request.TargetPath,
            TaskType = request.TaskType,
            ExecutionMode = request.ExecutionMode,
            Context = request.Context ?? new AgentRequestContext(),
            Steps = request.Steps.Select(CloneStep).ToArray(),
            RelevantSections = request.RelevantSections.Select(CloneSection).ToArray()
        };
    }

    /// <summary>
    /// One record per step result, with a normalized path and line counts clamped at zero; no
    /// results gives an empty list.
    /// </summary>
    private static IReadOnlyList<FailureReplayEditRecord> BuildEdits(AgentResponse response)
    {
        if (response.Results is not { Count: > 0 })
        {
            return Array.Empty<FailureReplayEditRecord>();
        }

        return response.Results
            .Select(result => new FailureReplayEditRecord
            {
                TargetPath = NormalizePath(result.TargetPath),
                Action = result.Action,
                Diff = result.Diff,
                ChangedOldLineCount = Math.Max(0, result.ChangedOldLineCount),
                ChangedNewLineCount = Math.Max(0, result.ChangedNewLineCount),
                RequiresExplicitReview = result.RequiresExplicitReview
            })
            .ToArray();
    }

    /// <summary>
    /// Unions every path touched by the run: response files, plan, steps, results, the request's
    /// target and steps, and audit-trail scopes. Paths are normalized, blanks dropped, duplicates
    /// merged ignoring case, and the result is sorted, which also sets the order CaptureSnapshot
    /// uses for its file cap.
    /// </summary>
    private static IReadOnlyList<string> BuildScope(AgentRequest? request, AgentResponse response)
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in response.Files)
        {
            AddPath(files, file);
        }

        foreach (var step in response.Plan)
        {
            AddPath(files, step.TargetPath);
        }

        foreach (var step in response.Steps ?? Array.Empty<PlanStep>())
        {
            AddPath(files, step.TargetPath);
        }

        foreach (var result in response.Results ?? Array.Empty<PlanStepResult>())
        {
            AddPath(files, result.TargetPath);
        }

        if (request is not null)
        {
            AddPath(files, request.TargetPath);
            foreach (var step in request.Steps)
            {
                AddPath(files, step.TargetPath);
            }
        }

        foreach (var entry in response.AuditTrail)
        {
            foreach (var scope in entry.Scope)
            {
                AddPath(files, scope);
            }
        }

        return files.OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Uses the first non-empty source among the response plan, the response steps and the request
    /// steps, copying each step.
    /// </summary>
    private static IReadOnlyList<PlanStep> BuildPlan(AgentRequest? request, AgentResponse response)
    {
        if (response.Plan.Count > 0)
        {
            return response.Plan.Select(CloneStep).ToArray();
        }

        if (response.Steps is not null && response.Steps.Count > 0)
        {
            return response.Steps.Select(CloneStep).ToArray();
        }

        return request?.Steps.Select(CloneStep).ToArray() ?? Array.Empty<PlanStep>();
    }

    /// <summary>
    /// Prefers OriginalInput over Input, cuts the trimmed text to max(200, MaxPromptLength)
    /// characters, and only then redacts it. For example, a MaxPromptLength of 50 still allows 200
    /// characters.
    /// </summary>
    private string BuildPrompt(AgentRequest? request)
    {
        var prompt = FirstNonEmpty(request?.OriginalInput, request?.Input);
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return string.Empty;
        }

        var value = prompt.Trim();
        var maxPromptLength = Math.Max(200, _options.MaxPromptLength);
        if (value.Length > maxPromptLength)
        {
            value = value[..maxPromptLength];
        }

        return SanitizeText(value) ?? string.Empty;
    }

    /// <summary>
    /// Null or whitespace input comes back unchanged; other text is trimmed and passed through the
    /// policy service's redaction.
    /// </summary>
    private string? SanitizeText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        return _policyControlService.Redact(value.Trim());
    }

    /// <summary>
    /// Copies each diagnostic with a normalized file path; other fields are carried over as they
    /// are.
    /// </summary>
    private static IReadOnlyList<WorkspaceDiagnostic> CloneDiagnostics(IReadOnlyList<WorkspaceDiagnostic> diagnostics) =>
        diagnostics.Select(diagnostic => new WorkspaceDiagnostic
            {
                File = NormalizePath(diagnostic.File),
                Severity = diagnostic.Severity,
                Line = diagnostic.Line,
                Column = diagnostic.Column,
                Message = diagnostic.Message,
                Code = diagnostic.Code
            })
            .ToArray();

    /// <summary>
    /// A new step object with the same field values; Scope and Context are assigned as they are
    /// rather than rebuilt.
    /// </summary>
    private static PlanStep CloneStep(PlanStep step) => new PlanStep
    {
        Plan = step.Plan,
        Prompt = step.Prompt,
        Description = step.Description,
        TargetPath = step.TargetPath,
        Action = step.Action,
        Scope = step.Scope,
        Context = step.Context
    };

    /// <summary>
    /// Rebuilds the section and each member entry so the stored copy is separate from the request's
    /// own lists.
    /// </summary>
    private static CodeContextSection CloneSection(CodeContextSection section) => new CodeContextSection
    {
        Path = section.Path,
        Purpose = section.Purpose,
        StartLine = section.StartLine,
        EndLine = section.EndLine,
        Content = section.Content,
        Members = section.Members.Select(member => new CodeContextMember
        {
            Name = member.Name,
            Kind = member.Kind,
            Signature = member.Signature,
            StartLine = member.StartLine,
            EndLine = member.EndLine,
            ContainerName = member.ContainerName
        }).ToArray()
    };

    /// <summary>
    /// Blank paths are dropped after normalizing, so null or whitespace entries never reach the
    /// scope set.
    /// </summary>
    private static void AddPath(ISet<string> collection, string? path)
    {
        var normalized = NormalizePath(path);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            collection.Add(normalized);
        }
    }

    /// <summary>
    /// Trims, turns backslashes into forward slashes and strips leading slashes, so "  \src\A.cs "
    /// becomes "src/A.cs"; ".." segments are left as they are.
    /// </summary>
    private static string NormalizePath(string? path) =>
        string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Shared by capture, listing and export filtering, so all three map blank ids to the same
    /// anonymous key.
    /// </summary>
    private static string ResolveSessionId(string? sessionId) =>
        string.IsNullOrWhiteSpace(sessionId) ? AnonymousSessionId : sessionId.Trim();

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when none qualifies, never
    /// null.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Runs under the capture lock. The global cap is max(10, MaxBundles), so a setting of 3 still
    /// keeps 10, and with 12 bundles the 2 oldest by capture time are removed. Then each session is
    /// cut to max(10, MaxBundlesPerSession), again dropping its oldest bundles.
    /// </summary>
    private void TrimBundles()
    {
        var maxBundles = Math.Max(10, _options.MaxBundles);
        if (_bundles.Count > maxBundles)
        {
            var stale = _bundles.Values
                .OrderBy(bundle => bundle.CapturedAtUtc)
                .Take(_bundles.Count - maxBundles)
                .Select(bundle => bundle.BundleId)
                .ToArray();

            foreach (var bundleId in stale)
            {
                _bundles.TryRemove(bundleId, out _);
            }
        }

        var perSessionLimit = Math.Max(10, _options.MaxBundlesPerSession);
        // The grouping is built from the values left after the global trim, and each group's
        // overflow is materialized before any removal.
        var grouped = _bundles.Values.GroupBy(bundle => bundle.SessionId, StringComparer.OrdinalIgnoreCase);
        foreach (var group in grouped)
        {
            var overflow = group.Count() - perSessionLimit;
            if (overflow <= 0)
            {
                continue;
            }

            foreach (var bundleId in group.OrderBy(bundle => bundle.CapturedAtUtc).Take(overflow).Select(bundle => bundle.BundleId).ToArray())
            {
                _bundles.TryRemove(bundleId, out _);
            }
        }
    }

    /// <summary>
    /// Bundle ids are trimmed and blanks dropped; an empty id set means no id filter. The id and
    /// session filters must both match, and results are newest first.
    /// </summary>
    private IReadOnlyList<FailureReplayBundle> SelectBundlesForExport(FailureReplayExportRequest request)
    {
        var bundleIds = request.BundleIds
            .Where(bundleId => !string.IsNullOrWhiteSpace(bundleId))
            .Select(bundleId => bundleId.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var hasSessionFilter = !string.IsNullOrWhiteSpace(request.SessionId);
        var normalizedSessionId = ResolveSessionId(request.SessionId);

        var filtered = _bundles.Values
            .Where(bundle => bundleIds.Count == 0 || bundleIds.Contains(bundle.BundleId))
            .Where(bundle => !hasSessionFilter || string.Equals(bundle.SessionId, normalizedSessionId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(bundle => bundle.CapturedAtUtc)
            .ToArray();

        // When the filters match nothing, an empty set is exported.
        // An unknown bundle id or session therefore exports nothing.
        return filtered.Length > 0
            ? filtered
            : Array.Empty<FailureReplayBundle>();
    }

    /// <summary>
    /// Builds a separate copy in which free text, including diffs, section contents, canonical
    /// envelopes and snapshot file contents, is redacted; ids, paths, counts and flags are copied.
    /// When snapshots are requested but the bundle has none, an empty snapshot with a minimum
    /// timestamp and empty hash is exported instead of null.
    /// </summary>
    private FailureReplayBundle SanitizeBundle(FailureReplayBundle bundle, bool includeSnapshots)
    {
        return new FailureReplayBundle
        {
            BundleId = bundle.BundleId,
            SessionId = bundle.SessionId,
            TaskId = bundle.TaskId,
            TaskType = bundle.TaskType,
            CapturedAtUtc = bundle.CapturedAtUtc,
            Prompt = SanitizeText(bundle.Prompt) ?? string.Empty,
            Scope = bundle.Scope,
            Plan = bundle.Plan.Select(CloneStep).ToArray(),
            Diagnostics = CloneDiagnostics(bundle.Diagnostics),
            Edits = bundle.Edits.Select(edit => new FailureReplayEditRecord
            {
                TargetPath = edit.TargetPath,
                Action = edit.Action,
                Diff = SanitizeText(edit.Diff),
                ChangedOldLineCount = edit.ChangedOldLineCount,
                ChangedNewLineCount = edit.ChangedNewLineCount,
                RequiresExplicitReview = edit.RequiresExplicitReview
            }).ToArray(),
            ModelConfig = bundle.ModelConfig,
            PolicyMode = bundle.PolicyMode,
            Failure = new FailureReplayFailureInfo
            {
                IsFailure = bundle.Failure.IsFailure,
                Reason = SanitizeText(bundle.Failure.Reason),
                ErrorType = bundle.Failure.ErrorType,
                IsInteresting = bundle.Failure.IsInteresting,
                InterestingReasons = bundle.Failure.InterestingReasons
            },
            OriginalRequest = new FailureReplayRequestSnapshot
            {
                Input = SanitizeText(bundle.OriginalRequest.Input) ?? string.Empty,
                OriginalInput = SanitizeText(bundle.OriginalRequest.OriginalInput) ?? string.Empty,
                TargetPath = bundle.OriginalRequest.TargetPath,
                TaskType = bundle.OriginalRequest.TaskType,
                ExecutionMode = bundle.OriginalRequest.ExecutionMode,
                Context = bundle.OriginalRequest.Context,
                Steps = bundle.OriginalRequest.Steps.Select(CloneStep).ToArray(),
                RelevantSections = bundle.OriginalRequest.RelevantSections
                    .Select(section => new CodeContextSection
                    {
                        Path = section.Path,
                        Purpose = section.Purpose,
                        StartLine = section.StartLine,
                        EndLine = section.EndLine,
                        Content = SanitizeText(section.Content) ?? string.Empty,
                        Members = section.Members.Select(member => new CodeContextMember
                        {
                            Name = member.Name,
                            Kind = member.Kind,
                            Signature = member.Signature,
                            StartLine = member.StartLine,
                            EndLine = member.EndLine,
                            ContainerName = member.ContainerName
                        }).ToArray()
                    })
                    .ToArray()
            },
            OriginalResult = new FailureReplayRunResult
            {
                Success = bundle.OriginalResult.Success,
                ResponseType = bundle.OriginalResult.ResponseType,
                FailureReason = SanitizeText(bundle.OriginalResult.FailureReason),
                Files = bundle.OriginalResult.Files,
                PlanStepCount = bundle.OriginalResult.PlanStepCount,
                EditCount = bundle.OriginalResult.EditCount,
                BuildPassed = bundle.OriginalResult.BuildPassed,
                TestsPassed = bundle.OriginalResult.TestsPassed,
                PromptTokens = bundle.OriginalResult.PromptTokens,
                CompletionTokens = bundle.OriginalResult.CompletionTokens,
                Retries = bundle.OriginalResult.Retries,
                LatencyMs = bundle.OriginalResult.LatencyMs,
                RequiresExplicitReview = bundle.OriginalResult.RequiresExplicitReview
            },
            CanonicalRequest = bundle.CanonicalRequest is null
                ? null
                : CloneCanonicalRequestEnvelope(bundle.CanonicalRequest),
            CanonicalResponse = bundle.CanonicalResponse is null
                ? null
                : CloneCanonicalResponseEnvelope(bundle.CanonicalResponse),
            Snapshot = includeSnapshots
                ? new FailureReplaySnapshotInfo
                {
                    CapturedAtUtc = bundle.Snapshot?.CapturedAtUtc ?? DateTimeOffset.MinValue,
                    RootHash = bundle.Snapshot?.RootHash ?? string.Empty,
                    Files = (bundle.Snapshot?.Files ?? Array.Empty<FailureReplayFileSnapshot>())
                        .Select(file => new FailureReplayFileSnapshot
                        {
                            Path = file.Path,
                            Existed = file.Existed,
                            Sha256 = file.Sha256,
                            Content = SanitizeText(file.Content)
                        })
                        .ToArray()
                }
                : null
        };
    }

    /// <summary>
    /// Redacts the free-text fields of the canonical request and normalizes the resolved and viewed
    /// file lists; ActiveFile and the remaining fields are copied as they are.
    /// </summary>
    private CanonicalRequestEnvelope CloneCanonicalRequestEnvelope(CanonicalRequestEnvelope envelope)
    {
        return new CanonicalRequestEnvelope
        {
            RequestId = envelope.RequestId,
            SessionId = envelope.SessionId,
            Mode = envelope.Mode,
            UserInput = SanitizeText(envelope.UserInput) ?? string.Empty,
            Intent = new CanonicalIntentSummary
            {
                Kind = SanitizeText(envelope.Intent.Kind) ?? string.Empty,
                Confidence = envelope.Intent.Confidence
            },
            Scope = new CanonicalScopeSummary
            {
                Source = SanitizeText(envelope.Scope.Source) ?? string.Empty,
                ResolvedFiles = envelope.Scope.ResolvedFiles.Select(NormalizePath).ToArray(),
                ActiveFile = envelope.Scope.ActiveFile,
                SelectedSymbol = SanitizeText(envelope.Scope.SelectedSymbol),
                Diagnostics = CloneDiagnostics(envelope.Scope.Diagnostics),
                DependencyImpact = envelope.Scope.DependencyImpact
            },
            Execution = new CanonicalExecutionSummary
            {
                Stream = envelope.Execution.Stream,
                UseLocal = envelope.Execution.UseLocal,
                PolicyMode = SanitizeText(envelope.Execution.PolicyMode)
            },
            UiContext = new CanonicalUiContextSummary
            {
                ViewedFiles = envelope.UiContext.ViewedFiles.Select(NormalizePath).ToArray(),
                SelectedText = SanitizeText(envelope.UiContext.SelectedText)
            },
            ResolvedTaskType = envelope.ResolvedTaskType
        };
    }

    /// <summary>
    /// Redacts every text field of the canonical response, normalizes artifact paths and rebuilds
    /// the debug map with case-insensitive keys, so source keys must be unique ignoring case or
    /// ToDictionary throws.
    /// </summary>
    private CanonicalResponseEnvelope CloneCanonicalResponseEnvelope(CanonicalResponseEnvelope envelope)
    {
        return new CanonicalResponseEnvelope
        {
            RequestId = envelope.RequestId,
            Mode = SanitizeText(envelope.Mode) ?? string.Empty,
            Status = SanitizeText(envelope.Status) ?? string.Empty,
            Blocks = envelope.Blocks.Select(block => new CanonicalResponseBlock
            {
                Type = SanitizeText(block.Type) ?? string.Empty,
                Text = SanitizeText(block.Text),
                Language = SanitizeText(block.Language),
                Title = SanitizeText(block.Title),
                Description = SanitizeText(block.Description),
                Style = SanitizeText(block.Style),
                Items = block.Items?.Select(item => SanitizeText(item) ?? string.Empty).ToArray()
            }).ToArray(),
            Artifacts = new CanonicalResponseArtifacts
            {
                Plan = envelope.Artifacts.Plan is null
                    ? null
                    : new CanonicalPlanArtifact
                    {
                        Steps = envelope.Artifacts.Plan.Steps.Select(step => new CanonicalPlanStepArtifact
                        {
                            Plan = SanitizeText(step.Plan) ?? string.Empty,
                            Prompt = step.Prompt is null
                                ? new PlanStepExecutionPrompt()
                                : new PlanStepExecutionPrompt
                                {
                                    TargetPath = NormalizePath(step.Prompt.TargetPath),
                                    Action = SanitizeText(step.Prompt.Action) ?? string.Empty,
                                    Instruction = SanitizeText(step.Prompt.Instruction) ?? string.Empty,
                                    Scope = SanitizeText(step.Prompt.Scope) ?? string.Empty,
                                    Context = SanitizeText(step.Prompt.Context) ?? string.Empty,
                                    MemberName = SanitizeText(step.Prompt.MemberName),
                                    MemberSignatureHint = SanitizeText(step.Prompt.MemberSignatureHint),
                                    AllowedFiles = (step.Prompt.AllowedFiles ?? Array.Empty<string>())
                                        .Select(NormalizePath)
                                        .ToArray()
                                },
                            Description = SanitizeText(step.Description) ?? string.Empty,
                            TargetPath = step.TargetPath,
                            Action = SanitizeText(step.Action) ?? string.Empty,
                            Context = SanitizeText(step.Context) ?? string.Empty
                        }).ToArray()
                    },
                Diff = envelope.Artifacts.Diff is null
                    ? null
                    : new CanonicalDiffArtifact
                    {
                        Diff = SanitizeText(envelope.Artifacts.Diff.Diff) ?? string.Empty,
                        Files = envelope.Artifacts.Diff.Files.Select(NormalizePath).ToArray()
                    },
                Approval = envelope.Artifacts.Approval is null
                    ? null
                    : new CanonicalApprovalArtifact
                    {
                        Required = envelope.Artifacts.Approval.Required,
                        Reason = SanitizeText(envelope.Artifacts.Approval.Reason)
                    },
                Summary = envelope.Artifacts.Summary is null
                    ? null
                    : new CanonicalSummaryArtifact
                    {
                        FilesChanged = envelope.Artifacts.Summary.FilesChanged,
                        Retries = envelope.Artifacts.Summary.Retries,
                        BuildStatus = SanitizeText(envelope.Artifacts.Summary.BuildStatus) ?? string.Empty,
                        TestStatus = SanitizeText(envelope.Artifacts.Summary.TestStatus) ?? string.Empty
                    }
            },
            Details = new CanonicalResponseDetails
            {
                Logs = envelope.Details.Logs.Select(log => SanitizeText(log) ?? string.Empty).ToArray(),
                Debug = envelope.Details.Debug.ToDictionary(
                    pair => pair.Key,
                    pair => SanitizeText(pair.Value) ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase)
            }
        };
    }

    /// <summary>
    /// Writes one row per bundle under a 15-column header. Timestamps use the round-trip "O" format
    /// and numbers the invariant culture, so the output does not depend on the server locale.
    /// Booleans are written as lower-case true and false, and only the failure reason is redacted.
    /// </summary>
    private string BuildBundlesCsv(IReadOnlyList<FailureReplayBundle> bundles)
    {
        var builder = new StringBuilder();
        builder.AppendLine("bundleId,sessionId,taskId,taskType,capturedAtUtc,isFailure,isInteresting,failureReason,scopeCount,planSteps,edits,promptTokens,completionTokens,retries,latencyMs");
        foreach (var bundle in bundles)
        {
            var original = bundle.OriginalResult;
            builder
                .Append(EscapeCsv(bundle.BundleId)).Append(',')
                .Append(EscapeCsv(bundle.SessionId)).Append(',')
                .Append(EscapeCsv(bundle.TaskId)).Append(',')
                .Append(EscapeCsv(bundle.TaskType)).Append(',')
                .Append(EscapeCsv(bundle.CapturedAtUtc.ToString("O", CultureInfo.InvariantCulture))).Append(',')
                .Append(bundle.Failure.IsFailure ? "true" : "false").Append(',')
                .Append(bundle.Failure.IsInteresting ? "true" : "false").Append(',')
                .Append(EscapeCsv(SanitizeText(bundle.Failure.Reason))).Append(',')
                .Append(bundle.Scope.Count.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(bundle.Plan.Count.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(bundle.Edits.Count.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(original.PromptTokens.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(original.CompletionTokens.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(original.Retries.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(original.LatencyMs.ToString(CultureInfo.InvariantCulture))
                .AppendLine();
        }

        return builder.ToString();
    }

    /// <summary>
    /// Normalizes both lists, drops blanks and compares them as case-insensitive sets, so
    /// ["src/A.cs"] and ["\SRC\a.cs"] count as equal.
    /// </summary>
    private static bool SetEquals(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        var leftSet = left
            .Select(NormalizePath)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rightSet = right
            .Select(NormalizePath)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return leftSet.SetEquals(rightSet);
    }

    /// <summary>
    /// Treats null and whitespace as the same empty value so that neither registers as a changed
    /// failure reason.
    /// </summary>
    private static string NormalizeText(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

    /// <summary>
    /// Null or empty becomes an empty field. A value containing a comma, quote, CR or LF is wrapped
    /// in quotes with inner quotes doubled, so He said "hi", ok becomes "He said ""hi"", ok".
    /// </summary>
    private static string EscapeCsv(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        if (value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0)
        {
            return value;
        }

        return $"\"{value.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
    }
}
