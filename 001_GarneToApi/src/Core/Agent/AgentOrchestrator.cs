using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Release;
using GarneTo.Api.Core.Agent.Runtime;
using GarneTo.Api.Core.Agent.Observability;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Patching;
using GarneTo.Api.Core.Agent.Security;
using GarneTo.Api.Core.Agent.Memory;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Core.Agent;

public sealed partial class AgentOrchestrator : IAgentOrchestrator
{
    private const int MaxExecutionAttempts = 3;

    // Below this score the regex classification is noisy
    // enough that the model fallback is allowed to reroute Answer -> Inspect.
    // At/above it the regex verdict is trusted as-is.
    private const double IntentFallbackConfidenceThreshold = 0.80d;

    private readonly IIntentParser _intentParser;

    /// <summary>
    /// Dual-write: the canonical classifier running in parallel with the
    /// legacy <see cref="IIntentParser"/>. Its classification resolves the run's task
    /// type (ResolveTaskTypeFromCanonicalIntent). Resolved to a no-op when the
    /// orchestrator is constructed without one, so no existing call site changes.
    /// </summary>
    private readonly ICanonicalIntentClassifier _canonicalIntentClassifier;

    /// <summary>
    /// The model-assisted intent fallback. The legacy
    /// marker-set classifier invents intent from string overlap ("missing" + "api"
    /// -> create-features, full stop). When the request already reaches a build
    /// operation, or falls to local-only routing while still carrying live
    /// model-reasoning needs, this classifier READS THE MEANING and is allowed to
    /// REROUTE only when its verdict disagrees with the local pick in a safety-weakening direction. It
    /// can never escalate privilege: its output is consulted only on paths that
    /// already end in a privileged execution, and any privileged verdict is
    /// dropped.
    /// Resolves to a no-op when unwired, so every existing call site behaves
    /// exactly as before.
    /// </summary>
    private readonly IIntentFallbackClassifier _intentFallbackClassifier;

    /// <summary>SHADOW: the canonical scope resolver running in parallel with the
    /// legacy scope pipeline. Log-only — never consulted to make a routing decision.
    /// Resolves to a no-op when unwired (NullCanonicalScopeResolver).</summary>
    private readonly ICanonicalScopeResolver _canonicalScopeResolver;

    /// <summary>
    /// SHADOW: the canonical prompt-input builder producing the InvestigationState-derived
    /// PromptBuilderInput alongside the legacy prompt input. Log-only — the reasoning chain still
    /// drives. Resolves to a no-op when unwired (NullCanonicalPromptInputBuilder).
    /// </summary>
    private readonly ICanonicalPromptInputBuilder _canonicalPromptInputBuilder;

    /// <summary>
    /// The step-by-step LLM investigation loop. Sees the target file's FULL content and asks the model to form
    /// and test hypotheses for an Explain/Inspect request — so the answer is grounded in the actual
    /// code rather than search-result snippets. Run for non-build, code-related read operations. Resolves
    /// to a no-op when unwired (NullLlmInvestigationLoop), so no existing call site changes.
    ///
    /// WIRED INTO THE HOT PATH. The loop now runs in the shared
    /// <c>ResolvePromptForPlannedStepAsync</c> seam ahead of the single-shot resolver, so a code-related
    /// Inspect/Explain/Debug question gets multi-turn evidence assembly (the model follows a call against a
    /// bounded line window and iterates) WITHOUT restructuring the execute/stream core. Small, adversarial
    /// and graph results — a set the search snippets cannot make non-trivial — iterate; a single obvious,
    /// explicit answer keeps one turn. Gated by <c>Agent:Codebase:Investigation.Enabled</c>; when it returns
    /// nothing the orchestrator falls straight through to the unchanged single-shot path.
    /// </summary>
    private readonly ILlmInvestigationLoop _llmInvestigationLoop;

    /// <summary>
    /// The investigation-depth resolver. It classifies the task's investigation depth
    /// alongside the legacy scope, from the classifier's investigationIntent label first; its
    /// contract steers the investigation loop. Resolved to a no-op when unwired (NullInvestigationDepthResolver),
    /// so no existing call site changes.
    /// </summary>
    private readonly IInvestigationDepthResolver _investigationDepthResolver;

    /// <summary>
    /// The central codebase-retrieval abstraction. The investigation step retrieves its evidence
    /// slice through this seam, which BUILDS on the existing graph-grounded retrieval pipeline
    /// (RepoGraph → GraphGroundedScopeService → CodebaseKnowledgeService). Resolves to a no-op when
    /// unwired (NullCodebaseRetrievalService), so no existing call site changes.
    /// </summary>
    private readonly ICodebaseRetrievalService _codebaseRetrievalService;
    private readonly ITaskTypeResolver _taskTypeResolver;
    private readonly GarneTo.Api.Core.Repository.IFileDiscoveryService _fileDiscoveryService;
    private readonly IAgentExecutionStateService _executionStateService;
    private readonly IPlanGenerator _planGenerator;
    private readonly IPlanExecutor _planExecutor;
    private readonly IPromptResolver _promptResolver;
    private readonly IAgentExecutor _executor;
    private readonly IAgentValidator _validator;
    private readonly ICodeReviewRiskAnalysisService _codeReviewRiskAnalysisService;
    private readonly IPrReviewSummaryService _prReviewSummaryService;
    private readonly IScopedAutonomousWorkflowEngine _autonomousWorkflowEngine;
    private readonly IValidationLoopService _validationLoopService;
    private readonly ITestRunner _testRunner;
    private readonly IUsageSearchService _usageSearchService;
    private readonly IDependencyAnalysisService _dependencyAnalysisService;
    private readonly IWorkspaceIntelligenceStateService _workspaceIntelligenceStateService;
    private readonly IAgentOptimizationPolicyService _optimizationPolicyService;
    private readonly IAgentSafetyPolicyEngine _safetyPolicyEngine;
    private readonly IExecutionModePolicyEngine _executionModePolicyEngine;
    // OBSERVABILITY: per-run structured telemetry. Additive — emits are
    // best-effort log writes and never alter execution. Resolved to a no-op when
    // the orchestrator is wired without telemetry, so no existing call site changes.
    private readonly IAgentTelemetry _telemetry;
    // GOVERNANCE: fail-closed run-start/end policy evaluation. This ONLY moves
    // the gate from the tail of execution into the constructor — the policy logic
    // and decision order are unchanged. Resolves to a pass-through no-op when
    // unwired, so no existing construction site changes behavior.
    private readonly IAgentPolicyControlService _policyControlService;
    // Central enforcement boundary (the boundary is
    // constructed BUT never SAFETY-probed — only the per-file mutation gates below
    // may probe it; a file-less action must stay fail-OPEN). Resolved to a no-op
    // when unwired.
    private readonly ICodingAgentPolicyGate _policyGate;
    // GOVERNANCE AUDIT: dual-emit of the governance audit trail. The orchestrator
    // constructs this (additive only) and wires the LIVE emit points:
    // DESTRUCTIVE / CLASSIFICATION / APPLY_STATE at safety classification,
    // POLICY_EVALUATION at run start, and APPLY_STATE when the run-level apply toggle
    // is enforced. Resolved to a no-op when unwired; it never gates the run.
    private readonly IAgentAuditTrailService _auditTrailService;
    private readonly GarneTo.Api.Core.Agent.Runtime.IAgentRuntimeStore _runtimeStore;
    private readonly GarneTo.Api.Core.Agent.Runtime.IAgentRuntimeLoop _runtimeLoop;
    private readonly GarneTo.Api.Core.Agent.Recovery.IAgentFailureClassifier _failureClassifier;
    private readonly GarneTo.Api.Core.Agent.Recovery.IRecoveryPolicyService _recoveryPolicyService;
    private readonly GarneTo.Api.Core.Agent.Planning.PlanUpdateService _planUpdateService;
    private readonly GarneTo.Api.Core.Agent.Planning.PlanReplanningService _planReplanningService;
    private readonly GarneTo.Api.Core.Agent.Patching.ILiveModifyPatchValidationGate _liveModifyPatchValidationGate;
    private readonly IRootCauseContradictionResolver _rootCauseContradictionResolver;
    private readonly GarneTo.Api.Core.Agent.Vision.IAttachedImageReader _attachedImageReader;
    private readonly GarneTo.Api.Core.Agent.Checkpoints.ICheckpointManager _checkpointManager;
    private readonly GarneTo.Api.Core.Agent.Checkpoints.IInvestigationCheckpointStore _investigationCheckpointStore;
    private readonly GarneTo.Api.Core.Agent.Checkpoints.IRollbackManager _rollbackManager;
    private readonly GarneTo.Api.Core.Agent.Timeline.IAgentTimelineService _timelineService;
    private readonly GarneTo.Api.Core.Agent.Patching.CSharp.CSharpAstPatchAdapter _csharpAstPatchAdapter;
    private readonly GarneTo.Api.Core.Agent.Patching.CSharp.CSharpSymbolLocator _csharpSymbolLocator;
    private readonly GarneTo.Api.Core.Agent.Patching.SemanticPatchVerifier _semanticPatchVerifier;
    private readonly ICurrentFileContextHydrator _currentFileContextHydrator;
    private readonly ITargetFileIdentityService _targetFileIdentityService;
    private readonly GarneTo.Api.Core.Agent.Patching.Engine.IPatchApplicationEngine _patchApplicationEngine;
    private readonly GarneTo.Api.Core.Agent.Patching.Engine.IModifyPatchEngineBridge _modifyPatchEngineBridge;
    private readonly GarneTo.Api.Core.Agent.Patching.Planning.IChangePlanner _changePlanner;
    private readonly GarneTo.Api.Core.Agent.Patching.Planning.IPatchCoverageValidator _patchCoverageValidator;
    private readonly GarneTo.Api.Core.Agent.Patching.Engine.Batching.IPatchBatchExecutor _patchBatchExecutor;
    private readonly GarneTo.Api.Core.Agent.Patching.Engine.Batching.PatchBatchExecutionOptions _patchBatchExecutionOptions;
    private readonly IWorkspaceExecutionContextAccessor _workspaceExecutionContextAccessor;
    // Semantic retrieval used to identify upstream callers of a changed
    // contract. May be null, in which case the impact report is a no-op.
    private readonly GarneTo.Api.Core.Repository.IRepositoryIndexService _repositoryIndexService;
    // SHADOW INSTRUMENTATION: per-run LLM traffic record. Purely observational —
    // opens with the run id as correlation id and flushes verification-before-completion
    // evidence at the end.
    private readonly GarneTo.Api.Infrastructure.LLM.ILLMTraceWriter _traceWriter;
    private readonly GarneTo.Api.Core.Agent.ActionAwareness.IActionObservationService _actionObservationService;
    private readonly GarneTo.Api.Core.Agent.ActionAwareness.IActionVerificationEngine _actionVerificationEngine;
    private readonly GarneTo.Api.Core.Agent.ActionAwareness.IActionAwarenessStateProjector _actionAwarenessProjector;
    private readonly GarneTo.Api.Core.Agent.Status.IAgentStatusPublisher _statusPublisher;
    private readonly GarneTo.Api.Core.Agent.Session.ISessionContextEngine _sessionContextEngine;
    private readonly ILogger<AgentOrchestrator> _logger;
    private readonly bool _enablePatchEnginePreLlmBypass;
    // The per-run BYOK credential store, bound to this run's id at run begin so every LlmClient call the
    // run makes can resolve its stated lane's credential without the key reaching any LLM body.
    private readonly GarneTo.Api.Infrastructure.LLM.IByokCredentialAccessor _byok;
    // Direct-answer routing config (DirectAnswer:* in "IntentRouting"). It holds the terms that gate
    // the deterministic Inspect->Answer rescue, so the fallback non-escalation list and the classifier's rescue
    // screen cannot diverge per call site. Defaulted when unwired so no existing construction site changes.
    private readonly DirectAnswerRoutingOptions _directAnswerRouting;

    // Honest build status. The verifier that runs the workspace's
    // configured build command and returns its captured output; optional and defaulted INERT (null), so
    // every existing construction site and every test that does not wire it keeps today's behavior exactly.
    private readonly GarneTo.Api.Core.Agent.Recovery.ScaffoldBuildVerifier _buildPreflightVerifier;

    private readonly BuildPreflightOptions _buildPreflightOptions;
    private readonly GarneTo.Api.Core.Agent.Interjection.IRunInterjectionCoordinator _interjectionCoordinator;
    private readonly GarneTo.Api.Core.Agent.Interjection.IRunResumeStateStore _runResumeStateStore;
    // The queue seeded at the start of a sectioned run, so the run id can be
    // associated with it once the run has one. Optional — a null ledger leaves behavior unchanged.
    private readonly GarneTo.Api.Core.Agent.Requests.ICapturedRequestLedger? _capturedRequests;
    private GarneTo.Api.Contracts.AgentRequest? _reconcileRequestContext;

    // Outcome mapping: the investigation findings of the current
    // run and its Explain/Debug comparison. Tracked per-run because the final
    // AgentResponse return points live in many methods; the two lifecycle methods
    // stamp these onto every final response.
    private LlmInvestigationResult _investigationFindings;
    // The deterministic answer-only proposed change published as a
    // stream event at run END (the proposed-changes.json artifact is only
    // finalized then). The published value now carries the exact
    // ORIGINAL regions too, so the payload can carry a unified diff. (null, null)
    // = nothing to publish (non-answer route or no overlapping issues).
    private (string RelativePath, IReadOnlyList<Narration.ProposedChangeRegion> Regions)? _answerOnlyChange;

    // Hypotheses the loop tested CONCLUSIVELY but which
    // the outcome mapping disproved — the Investigation summary lists them under
    // "Noticed", since the Findings slot carries the surviving root cause.
    private LlmInvestigationResult _investigationNoticed;

    // The deterministic ChangeDiagnoser finding for THIS run, when its route carries an
    // observable against code (the bug shape: observed behavior + named location). The
    // coverage rung + safety floor puts a validated diagnosis on every change apply, through
    // BuildChangeArbitration.EffectiveScope below; a failed or unrun diagnosis is no narrowing.
    private string _changeDiagnosis;

    // The run's discriminating-test verdict, captured in
    // the investigation gating verdict and attached to the SendAsync response. Null when the
    // run took a route that proves nothing through a test (answer, scaffold). Note the
    // lightweight verdict-bearing path returns before the investigation block, so there it
    // stays null.
    private GarneTo.Api.Core.Agent.TestGeneration.RedGateResult _reproducingTest;

    // The hypothesis reproduction gate: writes the regression test the
    // survivor's mechanism demands and proves it red against the current code.
    // Null-tolerant — a run wired without one keeps today's behavior.
    private readonly GarneTo.Api.Core.Agent.TestGeneration.IHypothesisReproduction _hypothesisReproduction;

    // The per-task investigation memory. Written ONLY by the
    // investigation gating path, read ONLY by ChangeDiagnosisResolver. May be null (tests
    // that do not wire it), in which case both sides degrade to "no memory".
    private readonly GarneTo.Api.Core.Agent.Approval.TaskInvestigationMemory _taskInvestigations;

    // The regression-shape tightening of the proof bar.
    // Null tolerated — a run wired without it keeps the plain-red verdict for every task.
    private readonly GarneTo.Api.Core.Agent.Verification.IRegressionInvestigationProof _regressionProof;

    // Scope ceilings. These cover REQUESTED files (request.Scope.Files) and
    // INVESTIGATION-NAMED files (peer modules whose exports the prompt references) — both
    // fold together as the most specific available file set, and the numbers reflect the
    // budget the LLM has for explicit, bounded scope improvements. The lower numbers apply
    // when the prompt is fairly large (several thousand characters of requirements) and
    // would otherwise crowd out the file content; the dynamic selection caps further down on
    // per-channel budget once the prompt is assembled.
    //
    // BOTH ceilings are truncating GUESSES — the scope-collection loops break
    // at the count WITHOUT marking the promotion truncated, so a task with more genuinely-named files
    // than the ceiling lost the overflow SILENTLY (the landmark lesson was the old 8-write ceiling). No
    // extra honesty channel was wired here on purpose: the path that is BIG ENOUGH to reach either
    // ceiling — an implementation run — routes through GenerateImplementationPointerFileContentAsync,
    // which sees no local scope candidates (ResolveLocalFileContext returns early for write-producing
    // routes) and surfaces its IMPLEMENTATION SEARCH section as the honesty channel instead. Raising the
    // ceilings was rejected for the same reason as before: the selection is budget-driven, not count-
    // driven, so a higher ceiling only admits more candidates that then compete for the same budget —
    // non-determinism and budget pressure where the task can already NAME its files keep the number of
    // peers under either ceiling on every known task.
    private const int WholeFileRewriteMaxCharacters = 45000;
    /// <summary>
    /// The scope-collection loops stop at this count without marking the set truncated, so any
    /// files past it are dropped silently.
    /// </summary>
    private const int MaxPromotedInvestigationScopeFiles = 24;


    /// <summary>
    /// On the modify path the ORIGINAL file arrives as
    /// "current source" — an identity the model must REPRODUCE. When the payload also carries a
    /// STRUCTURAL ORIGINAL section for the file (the narration's ORIGINAL/REVISED blocks), the
    /// current source arrives TRIMMED and ANCHORED, under this anchor, at the declaration's true line.
    /// Declaration anchoring — shipped this pass: the payload's Structural.Declaration.Signature when
    /// present and non-blank (set across the three shipped collectors), falling back to the first
    /// ORIGINAL-section lines scanned past leading comments. Deterministic from the generation
    /// artifact: no timestamps, no run ids.
    /// </summary>
    internal const string ResolvedDeclarationAnchor = "resolved-declaration";

    /// <summary>
    /// Honesty channel, request side (the summary's "Wired so far"): when a run
    /// carries an inline image as <see cref="AgentScope.AttachedImageData"/> the request side
    /// — <c>AgentOrchestrationPayloadAssembler.ApplyImageAttachment</c> — appends a section to
    /// the prompt BEFORE fingerprinting, so reuse continuations stay free and the cached/new
    /// payload agrees. LIVE RISK retired by the registry-empty-on-fresh-process fix:
    /// the model may try to READ THE FILE. The price was bounded BEFORE dispatch by
    /// the image-budget honesty check: the reuse gate checks the image-digest stamp's age
    /// against the registry's retention, so NO stamped message ever REACHES the model after
    /// the window (the file is not read and nothing is charged). Stale-stamp limitation
    /// (retires when written hypotheses are captured — anchor selection real evidence captured): the stamp may
    /// outlive the materialized bytes; a GRACED miss is then an HONEST confined replay and
    /// the request is served with a visible note. The note is still PRE-CALL model input —
    /// the model does not know the file is still in flight — so it cohabits with this
    /// section, retiring together on pickup. Remaining limitation
    /// (retires when anchor result integration is real — anchor latency observation captured): the
    /// stamped message DOES go out within the window even when the bytes are not yet in
    /// the registry or the daemon is not running — retention bounds the stamp's lifetime,
    /// not whether the bytes outlive their first send. Anchor result integration's live safety
    /// constraint: replaying the held REQUEST never re-reads the client's attached file —
    /// the prompt keeps this HONEST text, and it is sufficient because of this contract.
    /// Still absent: the model's prose reply NAMING the detected visual signals for its task
    /// type (Fix/Inspect carry no structured per-type channel; fabrication is closed by the
    /// grounding contract). The signals are deterministic functions of the bytes and of
    /// whether the THEME is expected: theme spelling is recognized in the prompt
    /// case-insensitively.
    /// </summary>
    internal const string AttachedImageSectionPath = "(attached image)";


    /// <summary>
    /// Only Fix counts as cause-bearing. Every other task type, including Explain and Debug,
    /// returns false.
    /// </summary>
    internal static bool FindingsAreCause(GarneTo.Api.Core.Agent.Models.TaskType taskType)
    {
        // A Fix run is ABOUT a cause by construction, and its prompt may still carry "saw"/"observed" words
        // (an identifyRootCause-forced Fix was once nulled by the old lexical
        // gate). The gate now brands ModeSource.UserExplicit as well, but this guard remains
        // the backstop for Fix runs whose route promise could not thread. Protecting
        // a cause only has force through a SELECTED stage that can surface it: a non-forced Explain/Debug
        // route carries NO identifyRootCause promise, so nothing would ever show the cause — handing back
        // structured nulls from the model's own anchoring ask is the anti-slop rule
        // ("if it cannot name a call site…, disclose the limit"), not a wiring failure.
        return taskType == Models.TaskType.Fix;
    }

    /// <summary>
    /// Whether the investigation gate may show its
    /// hypothesize-onward findings in THIS run's summary. A continuation request ("continue the
    /// remaining sections") completes OTHER work, not this observation — replaying sections
    /// 1–19's findings onto it produced a 71-line Investigation block that read as the view
    /// failing across repeated packages, told inside out. The ledger preservation rule is the
    /// matching primitive: a running work ledger survives continuations exactly so they have
    /// something to continue. Pure and total; exercised DIRECTLY in tests, so every show
    /// route below stays mechanically tied to this predicate.
    /// </summary>
    internal static bool ShowsInvestigationFindings(
        Models.TaskType taskType,
        AgentRequest request)
    {
        // The SAME sequence/continuation signal the ledger uses — not a parallel definition.
        return !WorkOrigin.ContinuesOtherWork(request);
    }

    /// <summary>
    /// Whether the operation routes onto the
    /// PLANNED-DELIVERY path rather than the direct single-file generation path. Both
    /// routes are PLANNED (ProvidedReasoningChainState.Planned in each), so decisions between
    /// them must key off this operation-axis predicate. build ("Create <artifact>", verbs out +
    /// artifact signal in) has always taken it; ciSetup ("Set up GitHub Actions CI", tooling
    /// ask) takes it TOO — but until now it was the one planned operation the implementation
    /// rescue in <see cref="TaskTypeResolver"/> skipped, so its misread landed on the
    /// direct path, which falsely reported NotApplicable + outcome.planning. Pure and total;
    /// everything below this one decides exactly as before for all other operations.
    /// </summary>
    internal static bool TakesPlannedDelivery(string resolvedOperation)
    {
        // Both planThenBuild and ciSetup take planned delivery, compared case-insensitively.
        // Anything else, including null, takes the direct path.
        return IsLargeImplementationBuild(resolvedOperation)
            || string.Equals(resolvedOperation, "ciSetup", StringComparison.OrdinalIgnoreCase);
    }

    // The core boolean of TakesPlannedDelivery, used DIRECTLY in tests.
    // Widening TakesPlannedDelivery to ciSetup must NOT weaken the gate FindingsAreCause uses — for a fix persisted as
    // ciSetup "tests and findings before patches" is load-bearing, and only planThenBuild is declared a
    // build. This pure core is the locked predicate; TakesPlannedDelivery just adds the ciSetup arm.
    internal static bool IsLargeImplementationBuild(string resolvedOperation) =>
        string.Equals(resolvedOperation, "planThenBuild", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The verdict list starts empty rather than null, so readers can enumerate it without a null
    /// check.
    /// </summary>
    private IReadOnlyList<CapturedRequestVerdict> _declaredRequestVerdicts = Array.Empty<CapturedRequestVerdict>();

    public AgentOrchestrator(
        IIntentParser intentParser,
        ITaskTypeResolver taskTypeResolver,
        IAgentScopeResolutionService scopeResolutionService,
        IAgentExecutionStateService executionStateService,
        GarneTo.Api.Core.Repository.IFileDiscoveryService fileDiscoveryService,
        IPlanGenerator planGenerator,
        IPlanExecutor planExecutor,
        IPromptResolver promptResolver,
        IAgentExecutor executor,
        IAgentValidator validator,
        ICodeReviewRiskAnalysisService codeReviewRiskAnalysisService,
        IScopedAutonomousWorkflowEngine autonomousWorkflowEngine,
        IValidationLoopService validationLoopService,
        ITestRunner testRunner,
        ILogger<AgentOrchestrator> logger,
        IUsageSearchService? usageSearchService = null,
        IDependencyAnalysisService? dependencyAnalysisService = null,
        IWorkspaceIntelligenceStateService? workspaceIntelligenceStateService = null,
        IAgentOptimizationPolicyService? optimizationPolicyService = null,
        IAgentSafetyPolicyEngine? safetyPolicyEngine = null,
        IExecutionModePolicyEngine? executionModePolicyEngine = null,
        IAgentTelemetry? telemetry = null,
        IAgentPolicyControlService? policyControlService = null,
        ICodingAgentPolicyGate? policyGate = null,
        IAgentAuditTrailService? auditTrailService = null,
        IPrReviewSummaryService? prReviewSummaryService = null,
        ICanonicalIntentClassifier? canonicalIntentClassifier = null,
        IIntentFallbackClassifier? intentFallbackClassifier = null,
        ICanonicalScopeResolver? canonicalScopeResolver = null,
        ICanonicalPromptInputBuilder? canonicalPromptInputBuilder = null,
        ILlmInvestigationLoop? llmInvestigationLoop = null,
        IInvestigationDepthResolver? investigationDepthResolver = null,
        ICodebaseRetrievalService? codebaseRetrievalService = null,
        GarneTo.Api.Infrastructure.LLM.ILLMTraceWriter? traceWriter = null,
        GarneTo.Api.Core.Agent.Runtime.IAgentRuntimeStore? runtimeStore = null,
        GarneTo.Api.Core.Agent.Timeline.IAgentTimelineService? timelineService = null,
        GarneTo.Api.Core.Agent.Runtime.IAgentRuntimeLoop? runtimeLoop = null,
        GarneTo.Api.Core.Agent.Recovery.IAgentFailureClassifier? failureClassifier = null,
        GarneTo.Api.Core.Agent.Recovery.IRecoveryPolicyService? recoveryPolicyService = null,
        GarneTo.Api.Core.Agent.Patching.ILiveModifyPatchValidationGate? liveModifyPatchValidationGate = null,
        IRootCauseContradictionResolver? rootCauseContradictionResolver = null,
        GarneTo.Api.Core.Agent.Vision.IAttachedImageReader? attachedImageReader = null,
        GarneTo.Api.Core.Agent.Checkpoints.ICheckpointManager? checkpointManager = null,
        GarneTo.Api.Core.Agent.Checkpoints.IInvestigationCheckpointStore? investigationCheckpointStore = null,
        GarneTo.Api.Core.Agent.Checkpoints.IRollbackManager? rollbackManager = null,
        GarneTo.Api.Core.Agent.Patching.CSharp.CSharpAstPatchAdapter? cSharpAstPatchAdapter = null,
        GarneTo.Api.Core.Agent.Patching.CSharp.CSharpSymbolLocator? cSharpSymbolLocator = null,
        GarneTo.Api.Core.Agent.Patching.SemanticPatchVerifier? semanticPatchVerifier = null,
        ICurrentFileContextHydrator? currentFileContextHydrator = null,
        ITargetFileIdentityService? targetFileIdentityService = null,
        GarneTo.Api.Core.Agent.Patching.Engine.IPatchApplicationEngine? patchApplicationEngine = null,
        GarneTo.Api.Core.Agent.Patching.Engine.IModifyPatchEngineBridge? modifyPatchEngineBridge = null,
        GarneTo.Api.Core.Agent.Patching.Planning.IChangePlanner? changePlanner = null,
        GarneTo.Api.Core.Agent.Patching.Planning.IPatchCoverageValidator? patchCoverageValidator = null,
        GarneTo.Api.Core.Agent.Patching.Engine.Batching.IPatchBatchExecutor? patchBatchExecutor = null,
        GarneTo.Api.Core.Agent.Patching.Engine.Batching.PatchBatchExecutionOptions? patchBatchExecutionOptions = null,
        GarneTo.Api.Core.Agent.Patching.Engine.Batching.IOperationBatchLlmExecutor? operationBatchLlmExecutor = null,
        Microsoft.Extensions.Options.IOptions<OptimizationPolicyOptions>? optimizationPolicyOptions = null,
        IWorkspaceExecutionContextAccessor? workspaceExecutionContextAccessor = null,
        GarneTo.Api.Core.Repository.IRepositoryIndexService? repositoryIndexService = null,
        GarneTo.Api.Core.Agent.ActionAwareness.IActionObservationService? actionObservationService = null,
        GarneTo.Api.Core.Agent.ActionAwareness.IActionVerificationEngine? actionVerificationEngine = null,
        GarneTo.Api.Core.Agent.ActionAwareness.IActionAwarenessStateProjector? actionAwarenessProjector = null,
        GarneTo.Api.Core.Agent.Status.IAgentStatusPublisher? statusPublisher = null,
        GarneTo.Api.Core.Agent.Session.ISessionContextEngine? sessionContextEngine = null,
        GarneTo.Api.Core.Agent.Planning.PlanUpdateService? planUpdateService = null,
        GarneTo.Api.Core.Agent.Planning.PlanReplanningService? planReplanningService = null,
        GarneTo.Api.Infrastructure.LLM.IByokCredentialAccessor? byok = null,
        Microsoft.Extensions.Options.IOptions<IntentRoutingOptions>? intentRoutingOptions = null,
        GarneTo.Api.Core.Agent.Recovery.ScaffoldBuildVerifier? buildPreflightVerifier = null,
        Microsoft.Extensions.Options.IOptions<BuildPreflightOptions>? buildPreflightOptions = null,
        GarneTo.Api.Core.Agent.Interjection.IRunInterjectionCoordinator? interjectionCoordinator = null,
        GarneTo.Api.Core.Agent.Interjection.IRunResumeStateStore? runResumeStateStore = null,
        GarneTo.Api.Core.Agent.Requests.ICapturedRequestLedger? capturedRequests = null,
        GarneTo.Api.Core.Agent.TestGeneration.IHypothesisReproduction? hypothesisReproduction = null,
        GarneTo.Api.Core.Agent.Approval.TaskInvestigationMemory? taskInvestigations = null,
        GarneTo.Api.Core.Agent.Verification.IRegressionInvestigationProof? regressionProof = null,
        GarneTo.Api.Core.Agent.Session.IContextAssembler? contextAssembler = null,
        IConversationContextAssembler? conversationContextAssembler = null,
        GarneTo.Api.Core.Agent.Persistence.IConversationLog? conversationLog = null,
        GarneTo.Api.Infrastructure.Persistence.IApprovalSettingsStore? approvalSettings = null)
    {
        _approvalSettings = approvalSettings;
        _contextAssembler = contextAssembler;
        _conversationContextAssembler = conversationContextAssembler;
        _conversationLog = conversationLog;
        _hypothesisReproduction = hypothesisReproduction;
        _taskInvestigations = taskInvestigations;
        _regressionProof = regressionProof;
        _intentParser = intentParser;
        // Optional collaborators fall back to null-object instances, so the run paths can call
        // them without null checks.
        _canonicalIntentClassifier = canonicalIntentClassifier ?? NullCanonicalIntentClassifier.Instance;
        _intentFallbackClassifier = intentFallbackClassifier ?? NullIntentFallbackClassifier.Instance;
        // With no routing options wired, direct-answer routing uses a default
        // DirectAnswerRoutingOptions instance.
        _directAnswerRouting = intentRoutingOptions?.Value.DirectAnswer ?? new DirectAnswerRoutingOptions();
        _canonicalScopeResolver = canonicalScopeResolver ?? NullCanonicalScopeResolver.Instance;
        _canonicalPromptInputBuilder = canonicalPromptInputBuilder ?? NullCanonicalPromptInputBuilder.Instance;
        _llmInvestigationLoop = llmInvestigationLoop ?? NullLlmInvestigationLoop.Instance;
        _investigationDepthResolver = investigationDepthResolver ?? NullInvestigationDepthResolver.Instance;
        _codebaseRetrievalService = codebaseRetrievalService ?? NullCodebaseRetrievalService.Instance;
        _taskTypeResolver = taskTypeResolver;
        _fileDiscoveryService = fileDiscoveryService;
        _executionStateService = executionStateService;
        _planGenerator = planGenerator;
        _planExecutor = planExecutor;
        _promptResolver = promptResolver;
        _executor = executor;
        _validator = validator;
        _codeReviewRiskAnalysisService = codeReviewRiskAnalysisService;
        _prReviewSummaryService = prReviewSummaryService ?? NullPrReviewSummaryService.Instance;
        _autonomousWorkflowEngine = autonomousWorkflowEngine;
        _validationLoopService = validationLoopService;
        _testRunner = testRunner;
        _usageSearchService = usageSearchService ?? NullUsageSearchService.Instance;
        _dependencyAnalysisService = dependencyAnalysisService ?? NullDependencyAnalysisService.Instance;
        _workspaceIntelligenceStateService = workspaceIntelligenceStateService ?? NullWorkspaceIntelligenceStateService.Instance;
        _optimizationPolicyService = optimizationPolicyService ?? NullAgentOptimizationPolicyService.Instance;
        _safetyPolicyEngine = safetyPolicyEngine ?? NullAgentSafetyPolicyEngine.Instance;
        _executionModePolicyEngine = executionModePolicyEngine ?? NullExecutionModePolicyEngine.Instance;
        _telemetry = telemetry ?? NullAgentTelemetry.Instance;
        _policyControlService = policyControlService ?? NullAgentPolicyControlService.Instance;
        _policyGate = policyGate ?? NullCodingAgentPolicyGate.Instance;
        _auditTrailService = auditTrailService ?? NullAgentAuditTrailService.Instance;
        _traceWriter = traceWriter ?? GarneTo.Api.Infrastructure.LLM.NullLlmTraceWriter.Instance;
        _runtimeStore = runtimeStore ?? new GarneTo.Api.Core.Agent.Runtime.AgentRuntimeStore();
        _runtimeLoop = runtimeLoop ?? new GarneTo.Api.Core.Agent.Runtime.AgentRuntimeLoop();
        _failureClassifier = failureClassifier ?? new GarneTo.Api.Core.Agent.Recovery.AgentFailureClassifier();
        _recoveryPolicyService = recoveryPolicyService ?? new GarneTo.Api.Core.Agent.Recovery.RecoveryPolicyService();
        _liveModifyPatchValidationGate = liveModifyPatchValidationGate ?? new GarneTo.Api.Core.Agent.Patching.LiveModifyPatchValidationGate();
        _rootCauseContradictionResolver = rootCauseContradictionResolver ?? NullRootCauseContradictionResolver.Instance;
        // These fields have no fallback and stay null when unwired: the image reader, index
        // service, session engine, build verifier, ledger, reproduction, memory and proof. Code
        // that uses them must tolerate null.
        _attachedImageReader = attachedImageReader;
        _checkpointManager = checkpointManager
            ?? new GarneTo.Api.Core.Agent.Checkpoints.CheckpointManager();
        _investigationCheckpointStore = investigationCheckpointStore
            ?? new GarneTo.Api.Core.Agent.Checkpoints.InvestigationCheckpointStore();
        // The default rollback manager is built on whichever checkpoint manager was chosen just
        // above. That assignment must come first, or rollback would target a different or null
        // manager.
        _rollbackManager = rollbackManager
            ?? new GarneTo.Api.Core.Agent.Checkpoints.RollbackManager(
                _checkpointManager);
        _timelineService = timelineService ?? new GarneTo.Api.Core.Agent.Timeline.AgentTimelineService();
        // Order matters: the timeline service is assigned before the plan services that take it,
        // and the update service before the replanning service that wraps it.
        _planUpdateService = planUpdateService ?? new GarneTo.Api.Core.Agent.Planning.PlanUpdateService(_timelineService);
        _planReplanningService = planReplanningService ?? new GarneTo.Api.Core.Agent.Planning.PlanReplanningService(_planUpdateService, _timelineService);
        _csharpAstPatchAdapter = cSharpAstPatchAdapter ?? new GarneTo.Api.Core.Agent.Patching.CSharp.CSharpAstPatchAdapter();
        _csharpSymbolLocator = cSharpSymbolLocator ?? new GarneTo.Api.Core.Agent.Patching.CSharp.CSharpSymbolLocator();
        _semanticPatchVerifier = semanticPatchVerifier ?? new GarneTo.Api.Core.Agent.Patching.SemanticPatchVerifier();
        _currentFileContextHydrator = currentFileContextHydrator
            ?? new CurrentFileContextHydrator(
                new WorkspacePathResolver(new WorkspaceExecutionContextAccessor()),
                new GarneTo.Api.Core.Agent.Patching.ContentHashService());
        _targetFileIdentityService = targetFileIdentityService
            ?? new TargetFileIdentityService(
                new WorkspacePathResolver(new WorkspaceExecutionContextAccessor()));
        _patchApplicationEngine = patchApplicationEngine ?? new GarneTo.Api.Core.Agent.Patching.Engine.PatchApplicationEngine();
        // The bridge and the batch executor default to the same patch engine instance resolved on
        // the line above.
        _modifyPatchEngineBridge = modifyPatchEngineBridge ?? new GarneTo.Api.Core.Agent.Patching.Engine.ModifyPatchEngineBridge(_patchApplicationEngine);
        _changePlanner = changePlanner ?? new GarneTo.Api.Core.Agent.Patching.Planning.ChangePlanner();
        _patchCoverageValidator = patchCoverageValidator ?? new GarneTo.Api.Core.Agent.Patching.Planning.PatchCoverageValidator();
        // The default batch executor receives null for its second argument. The optional
        // operationBatchLlmExecutor is passed straight through and may also be null.
        _patchBatchExecutor = patchBatchExecutor ?? new GarneTo.Api.Core.Agent.Patching.Engine.Batching.PatchBatchExecutor(
            _patchApplicationEngine,
            null,
            _patchCoverageValidator,
            operationBatchLlmExecutor);
        _patchBatchExecutionOptions = patchBatchExecutionOptions ?? new GarneTo.Api.Core.Agent.Patching.Engine.Batching.PatchBatchExecutionOptions();
        _workspaceExecutionContextAccessor = workspaceExecutionContextAccessor ?? new WorkspaceExecutionContextAccessor();
        _repositoryIndexService = repositoryIndexService;
        _actionObservationService = actionObservationService ?? new GarneTo.Api.Core.Agent.ActionAwareness.ActionObservationService();
        _actionVerificationEngine = actionVerificationEngine ?? new GarneTo.Api.Core.Agent.ActionAwareness.ActionVerificationEngine(
            Microsoft.Extensions.Logging.Abstractions.NullLogger<GarneTo.Api.Core.Agent.ActionAwareness.ActionVerificationEngine>.Instance);
        _actionAwarenessProjector = actionAwarenessProjector ?? new GarneTo.Api.Core.Agent.ActionAwareness.ActionAwarenessStateProjector();
        _statusPublisher = statusPublisher ?? GarneTo.Api.Core.Agent.Status.NullAgentStatusPublisher.Instance;
        _sessionContextEngine = sessionContextEngine;
        // The pre-LLM bypass defaults to enabled when no optimization options are wired.
        _enablePatchEnginePreLlmBypass = optimizationPolicyOptions?.Value.EnablePatchEnginePreLlmBypass ?? true;
        _byok = byok ?? new GarneTo.Api.Infrastructure.LLM.ByokCredentialAccessor();
        _buildPreflightVerifier = buildPreflightVerifier;
        // With no preflight options wired, a default BuildPreflightOptions is used, while the
        // verifier itself stays null.
        _buildPreflightOptions = buildPreflightOptions?.Value ?? new BuildPreflightOptions();
        _interjectionCoordinator = interjectionCoordinator ?? GarneTo.Api.Core.Agent.Interjection.NullRunInterjectionCoordinator.Instance;
        _runResumeStateStore = runResumeStateStore ?? GarneTo.Api.Core.Agent.Interjection.NullRunResumeStateStore.Instance;
        _capturedRequests = capturedRequests;
        _logger = logger;
    }

    public async Task<AgentResponse> RunAsync(AgentRequest request, Func<AgentStreamEvent, Task>? onStream = null, CancellationToken cancellationToken = default)
    {
        // The timer starts before the ledger write and the gate, so both the abort log and the
        // total timing include that time.
        var totalTimer = Stopwatch.StartNew();
        // The run id is created before the gate, so even a gate abort can be logged under a run
        // id.
        var idGen = AgentRunIdGenerator.Create(request);
        AgentRunScope? workspaceScope = null;
        var workspaceInput = _capturedRequests is not null
            ? GarneTo.Api.Core.Messages.OperationsMessageFormatter.Normalize(
                request.Input,
                MessageAddress.Resolve(
                    request.TargetPath is { } targetPath ? [targetPath] : [],
                    WorkOrigin.Express(request).ResumesUntouched))
            : null;
        // The campaign queue is written only when a ledger is wired and the normalized input
        // parses into two or more sequence entries. A single-entry prompt is left to the normal
        // run. The settle is awaited before the workspace gate runs, so the queue is in place even
        // when the gate then aborts the run.
        if (_capturedRequests is not null && SequenceParser.Parse(workspaceInput ?? string.Empty).Length >= 2)
        {
            // The campaign queue, written at the workspace gate itself. The write's
            // return token is deliberately not tracked in a record-level record at this
            // boundary: this console-coupled path has bounded terminal branches.
            _ = _capturedRequests.Write(request, workspaceInput!, onStream);
            await _capturedRequests.SettleWriteAsync(cancellationToken);
        }

        // When a ledger is wired, the gate sees the normalized workspace input as its prompt
        // instead of the raw prompt. Only the fields listed here are copied, so any other request
        // field the gate reads keeps its default on this copy. With no ledger, workspaceInput is
        // null and the original request is passed through unchanged.
        var gateRequest = workspaceInput is null
            ? request
            : new AgentRequest
            {
                ProviderSelection = request.ProviderSelection,
                ModelSettings = request.ModelSettings,
                ExecutionMode = request.ExecutionMode,
                UseLocal = request.UseLocal,
                TargetPath = request.TargetPath,
                Input = workspaceInput,
                Images = request.Images,
                Context = request.Context,
                SessionId = request.SessionId,
                TaskType = request.TaskType,
                Hints = request.Hints
            };
        // The gate runs before the outer try. An exception thrown here reaches the caller instead
        // of being turned into a Failed response, and a blocked run returns before any checkpoint,
        // BYOK binding or run folder exists.
        var workspaceAbort = WorkspaceGate.TryBlock(gateRequest, []);
        if (workspaceAbort is not null)
        {
            _logger.LogInformation(
                "RunAsync aborted by workspace gate (id={RunId}, state={RunState}, elapsedMs={ElapsedMs})",
                idGen.RunId,
                workspaceAbort.RunState,
                totalTimer.ElapsedMilliseconds);
            return workspaceAbort;
        }

        try
        {
            // Bind this run's BYOK credentials BEFORE the from-zero reset and before the generation below
            // executes — the reset clears the per-run BYOK bucket too, so the bind must come AFTER it; BYOK
            // patches are flat per-property and re-application is idempotent, so a second bind with the same
            // credentials simply re-applies the identical patch.
            GarneTo.Api.Core.Agent.RunBoundary.FromZeroWorkingTree.ApplyToCurrentRun(request);
            GarneTo.Api.Core.Agent.RunBoundary.ByokCredentialBinding.BindFromRequest(_byok, idGen.RunId, request);

            // ARBITRATION: ONE run-scoped folder per run, before the first artifact is written
            // (plan/, review/, proposed-changes/ all land here from the first write).
            // Idempotent and inert when no workspace resolves — the catchpoint below covers it.
            workspaceScope = AgentRunScope.Begin(_workspaceExecutionContextAccessor.CurrentWorkspaceRoot, idGen.RunId);
            // Capture the workspace checkpoint BEFORE the first apply —
            // run start, so a multi-file change that fails mid-way can roll the WHOLE run back
            // (create -> rollback restores the most recent checkpoint). Mirrors the manual path
            // in TestAgentController.BeginCheckpointAsync. Best-effort: a capture failure logs
            // and lets the run proceed — it must never abort a run over a safety artifact. The
            // create also SWEEPS: it wipes the apply transaction staging the capture skips,
            // AND `.garneto/backups/` — a run that never reaches the apply seam (a cost VETO)
            // must not leak a backup layer.
            try
            {
                // Both the checkpoint and the new-file baseline sit in one try. If CreateAsync
                // throws, the baseline is skipped too, and the run continues with only a logged
                // warning.
                var checkpoint = await _checkpointManager.CreateAsync("agent-orchestrator", onStream, cancellationToken);
                // The new-file baseline: the run's checkpoint, opened here. Each file the run writes
                // is folded into it the moment before it lands (ApprovedPatchWriter), a new file as one
                // that did not exist, so the task's rollback restores the files the run wrote and
                // removes the ones it created. Best-effort like the capture: a failure logs.
                await _checkpointManager.CreateNewFileBaselineAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Run-start workspace checkpoint capture failed — run proceeds unguarded by run-level rollback");
            }
            // ARBITRATION: run-start catchpoint. Best-effort and inert without a workspace:
            // it never aborts a run. From here every rule-carrying artifact can resolve against one
            // inspection pack, and the CHECKPOINT section can point back at this commit.
            await ArbitrationRunCatchpoint.TryCaptureAsync(
                _workspaceExecutionContextAccessor.CurrentWorkspaceRoot, workspaceScope, idGen.RunId, cancellationToken);
            // EXECUTION VISIBILITY: the central state model. Stores can be added idempotently at every layer;
            // the state records the decision the moment the lifecycle receives a concrete request.
            EnsureExecutionState(idGen.RunId, request);
            // GOVERNANCE: the run-start policy decision, evaluated exactly once ahead of
            // ANY execution work. The verdict is memoized transparently, so the tail
            // evaluation below resolves from cache — a single decision, a single log.
            var policyVeto = NormalizeVeto(EvaluateScopePaths(request.SessionId ?? idGen.RunId, CollectRequestScope(request)));
            // A veto returns before the task snapshot, the artifact surface, the execution-state
            // begin and ProviderInvocationGovernor.EnterRun. A vetoed run therefore never needs
            // the matching ExitRun in the inner finally.
            if (policyVeto is not null)
            {
                _telemetry.RecordPolicyVeto(new AgentPolicyVetoEvent(
                    DateTimeOffset.UtcNow, request.Input, "Coding Agent",
                    policyVeto.Reason, policyVeto.BlockedAction ?? string.Empty, policyVeto.MatchedRule ?? string.Empty, null));
                // The denial is recorded under the run id before the abort response is built, so
                // the audit trail carries the veto even though no execution record follows.
                _auditTrailService.Record(new AgentAuditEvent(
                    DateTimeOffset.UtcNow, request.Input, AgentAuditEventTypes.PolicyEvaluation,
                    Label: policyVeto.Reason, Outcome: AgentAuditOutcomes.Denied, MatchedRule: policyVeto.MatchedRule),
                    runId: idGen.RunId);
                return BuildPolicyVetoAbort(policyVeto.Reason, request.Input);
            }

            // Emit the run-start USER TASK SNAPSHOT — a run-provenance event carrying the task text
            // the user actually gave (the TASK SNAPSHOT rendering resolves it from here). Emitted once the
            // run id is assigned, as the first event of the run. It only ADDS to the timeline — it neither
            // changes execution nor alters the policy verdict above, which settles the run BEFORE any work
            // happens, so an abort path intentionally carries no task snapshot.
            _timelineService.RecordTaskSnapshot(request.Input);

            // Register the workspace-local run artifact
            // surface (.garneto/display/index.json) as the initial client target. The case file
            // resolves artifact bodies by absolute path, so workspace confinement stays intact. The
            // terminal state write mutates the document so the workspace poll observes the run end.
            AgentArtifactSurfaceCatalog.BeginRunSurface(
                _workspaceExecutionContextAccessor.CurrentWorkspaceRoot, idGen.RunId, request.Input);
            // EXECUTION VISIBILITY: the shared lifecycle (Pending -> Started) and the
            // run-spanning context stores (Session by workspace, Conversation by run id) the hot paths
            // merge into while the run executes. Additive — nothing here alters execution behavior.
            BeginExecutionState(request, idGen.RunId);
            try
            {
                // EnterRun is paired with ExitRun in the finally below. Every path after this
                // line, including a throw from RunCoreAsync, leaves the governor balanced.
                GarneTo.Api.Core.Agent.Runtime.ProviderInvocationGovernor.EnterRun();
                // GOVERNANCE AUDIT: emit the run's APPLY_STATE decision UP FRONT, before
                // any path can return. Key every apply-defining run field — the POLICY
                // EVALUATION section is the single authoritative run-policy fact, so a downstream risk
                // assessment may only reinforce that decision and must not change the causal verdict — so the assessment
                // cannot shut — a withheld auto-apply used to emit no
                // risk fact at all and the Runs tab read NotEvaluated. Omitted only when the run
                // carries no apply signal at all. The section RESULT ("applied" / "reviewed /
                // withheld") is stamped again at the run end once the outcome is known.
                var earlyApplyState = AgentResponseScopeEditors.ResolveApplyState(request);
                // The audit record is emitted only when the scope carries some apply signal: a
                // toggle, an effective value, or a withheld reason other than None. A scope with
                // none of these writes no early APPLY_STATE event. Passing effective: null renders
                // only the requested side, because the effective outcome is not yet known.
                if (earlyApplyState.Toggle is not null || earlyApplyState.Effective is not null || earlyApplyState.Withheld != AgentApplyWithheldReason.None)
                {
                    _auditTrailService.Record(new AgentAuditEvent(
                        DateTimeOffset.UtcNow, request.Input, AgentAuditEventTypes.ApplyState,
                        Label: "APPLY STATE",
                        Outcome: RunApplyState.Render(earlyApplyState, effective: null),
                        MatchedRule: RunApplyState.RenderWithheld(earlyApplyState.Withheld)), runId: idGen.RunId);
                }

                // EXPIRY BANNER (lifted out of the frontend): emit the reuse-expiry PATCH once, when
                // this run confines a canonical attachment replay. Triggered on replay readiness, NOT
                // message order: ExpiredReplayDigests is non-empty only for a confined replay.
                // The "official" context is driven EXCLUSIVELY by this structured
                // transition — no send button, message text, or webview memory participates.
                if (request.ReuseExpiry?.ExpiredReplayDigests.Count > 0)
                {
                    // The structured transition's SOURCE is the client clock skew —
                    // the daemon's terminal confinement then calls the expiry "the window".
                    // A direct REST caller with no skew keeps the generic expiry source.
                    var expiredPayload = PhaseRuntimeMetadataWriter.EnrichAgentStreamPayload(new Dictionary<string, object?>
                    {
                        ["state"] = "expired-reuse",
                        ["reason"] = request.ReuseExpiry.ExpiredReplayDigests.Count == 1
                            ? "Attached visual context expired for one retained reusable replay. Reselect or attach an image for visual follow-up."
                            : $"Attached visual context expired for {request.ReuseExpiry.ExpiredReplayDigests.Count} retained reusable replays. Reselect or attach an image for visual follow-up.",
                        ["activeReusable"] = false,
                        ["source"] = request.ClientClockSkewKnown ? "client-clock-skew" : "expiry-artifact"
                    });
                    // The stream payload is also the run's DURABLE state: build the sibling
                    // run-state artifact from it so the run file records the same expiry truth the
                    // frontend banner sees — it must never arrive only through the transient stream.
                    await ArbitrationRunCatchpoint.TryAttachAsync(
                        workspaceScope, idGen.RunId, ArbitrationArtifactKinds.RunState, expiredPayload, cancellationToken);
                    if (onStream is not null)
                    {
                        await onStream(new AgentStreamEvent(AgentStreamEventKinds.SectionPatch, ActionEvidenceContractReader.DisplaySectionExecutionActions, expiredPayload));
                        // The run state changed — refresh the workspace-target run document so the
                        // fresh expiry truth reaches pollers (terminal states write their own document
                        // below with final outcome data).
                        AgentArtifactSurfaceCatalog.RecordRunState(
                            _workspaceExecutionContextAccessor.CurrentWorkspaceRoot, idGen.RunId, "EXPIRED_REUSE");
                    }
                }

                // The scope is disposed when the inner block ends. Its ElapsedMs is read before
                // that, so execution time excludes the setup steps above while the total timer
                // includes them.
                using var requestScope = _executionStateService is null
                    ? ExecutionRequestScope.SetRequest(request)
                    : ExecutionRequestScope.SetRequest(request, _executionStateService, idGen.RunId);
                var response = await RunCoreAsync(request, onStream, cancellationToken, idGen);
                totalTimer.Stop();
                // Timings are stamped first. The failure classification is attached afterwards, on
                // the already timed response.
                var enrichedResponse = EnrichResponseTimings(response, idGen, requestScope.ElapsedMs, totalTimer.ElapsedMilliseconds);
                enrichedResponse = AttachFailureClassificationIfNeeded(enrichedResponse);
                // GOVERNANCE REFINEMENT: record how the (now fingerprint-filtered) apply
                // disposition lands, exactly once per run. A run that wrote through
                // aim=write declares itself and skips the snapshot fallback; any other
                // writing run is inspected afterward (read-only). Outcome phrasing:
                // written when the projects pointer has content after the settle;
                // protected when the fingerprint gate let a text MATCH stay out; withheld
                // otherwise (write failure, veto, or context miss). ONE failed exit only — the slot
                // latches, so the run-end status stamp is unaffected.
                {
                    // Action-awareness parity: the OUTCOME pot. Emitted ONCE per run at
                    // exactly this point — the post-settle, post-stamp end-of-run OUTCOME an action
                    // detector was looking for and never found (the two quiet genuine-edit runs).
                    // The payload is the run's OWN spoken final text. Faithful parity note: the
                    // observable run shapes with an empty-but-FINAL section set — fan-target skip,
                    // refusal ValidateRequest/ValidateScope, post-upload delegation — return earlier
                    // and emit nothing here, exactly as the frontend detector is silent on them.
                    // One deliberate delta: a plain Q&A run emits the pot too (the detector's
                    // `runState==="running"` body gate is the narration gate sibling's — see there).
                    _actionAwarenessProjector.ProjectOutcome(idGen.RunId, enrichedResponse.Response);

                    // OBSERVABILITY: per-run latency. Derived from the already
                    // computed totalTimer — emitted once per overall run, the only path
                    // that now reaches RecordRunLatency. BEST-EFFORT by contract
                    // (ProviderInvocationGovernorBehaviorTests pin provider throws as
                    // OBSERVATION, never LIFECYCLE), so a malformed telemetry time window
                    // can no longer fall into the narrow failed-run STATE stamp — which
                    // would needlessly cost iteration budget.
                    try
                    {
                        // The start time is derived back from the elapsed time. For example, a run
                        // that took 1500 ms records a start of now minus 1.5 s.
                        _telemetry.RecordRunLatency(idGen.RunId, DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(totalTimer.ElapsedMilliseconds), totalTimer.ElapsedMilliseconds);
                    }
                    catch (Exception ex)
                    {
                        // The warning is wrapped in its own try, so a throwing logger cannot turn
                        // a telemetry failure into a run failure.
                        try { _logger.LogWarning(ex, "RecordRunLatency telemetry failed (observation only)"); } catch { }
                    }
                    // These bridge counters are read once, before the rollups below, and the same
                    // values feed both the bridge metrics and the calibration check.
                    var bridgeAttempted = GarneTo.Api.Core.Agent.Patching.ModifyStructuralBridge.RunBridgeAttempted;
                    var redundantWritePrevented = GarneTo.Api.Core.Agent.Patching.ModifyStructuralBridge.RunRedundantWritePrevented;
                    var deterministicStructuralSuccess = GarneTo.Api.Core.Agent.Patching.ModifyStructuralBridge.RunDeterministicStructuralSuccess;
                    // The per-run correlation id, threaded into every immutable payload
                    // phase runtime metadata via WithOuterPhase below — one id for a whole run.
                    var correlationId = idGen.CorrelationId;

                    // End-of-run change-intelligence ratio metrics.
                    // Inert when the run reached no modify path — the denominator is zero, the recorder
                    // skips, and no beat appears. Observability only: nothing below changes a result.
                    GarneTo.Api.Core.ActionContract.Agent.ModifyApplyRatio.TakeRunRatio(correlationId);

                    // Each rollup has its own catch. One telemetry failure neither skips the
                    // others nor changes the returned response.
                    try { await _telemetry.RecordBridgeMetricsAsync(_workspaceExecutionContextAccessor.CurrentWorkspaceRoot, correlationId, bridgeAttempted, redundantWritePrevented, deterministicStructuralSuccess, cancellationToken); } catch (Exception telemetryEx) { _logger.LogWarning(telemetryEx, "Bridge metrics telemetry append failed"); }
                    // fix_targeting rollup — per-run
                    // planned / applied / prevented counters.
                    try { GarneTo.Api.Core.Agent.Patching.FixTargetingMetrics.RecordRun(_workspaceExecutionContextAccessor.CurrentWorkspaceRoot, correlationId); } catch (Exception fxEx) { _logger.LogWarning(fxEx, "Fix-targeting metrics telemetry rollup failed"); }
                    // Exact-path grounding gate: ambiguity_skips rollup. Empty reset buffer
                    // -> no record (anti-tautology: a run the gate had nothing to decide emits no
                    // trailer), so normal clean runs stay unchanged.
                    try { ExactPathGroundingMetrics.RecordRun(_workspaceExecutionContextAccessor.CurrentWorkspaceRoot, correlationId); } catch (Exception gateEx) { _logger.LogWarning(gateEx, "Exact-path-grounding metrics telemetry rollup failed"); }
                    // Calibration is snapshotted and persisted only when the structural bridge was
                    // attempted at least once in this run. A run with zero attempts writes no
                    // calibration file.
                    if (bridgeAttempted > 0)
                    {
                        // Close the run's calibration snapshot AFTER the
                        // settle (the instrument above is settled through the bounded reply
                        // drain), aggregate the two Adler buckets, and persist the per-run JSON
                        // file. Total-failure safety lives inside the writer; telemetry below is
                        // best-effort.
                        var snapshot = ClassificationCalibrationInstruments.Current.Snapshot(correlationId, idGen.RunId);
                        try
                        {
                            await _telemetry.RecordClassificationCalibrationAsync(_workspaceExecutionContextAccessor.CurrentWorkspaceRoot, correlationId, snapshot, cancellationToken);
                        }
                        catch (Exception calEx)
                        {
                            _logger.LogWarning(calEx, "Classification calibration telemetry failed");
                        }
                        // The file write is attempted even if the telemetry call above threw,
                        // because each of the two has its own catch.
                        try { ClassificationCalibrationFileWriter.Write(_workspaceExecutionContextAccessor.CurrentWorkspaceRoot, snapshot); } catch (Exception calEx) { _logger.LogWarning(calEx, "Classification calibration snapshot write failed"); }
                    }

                    // ADLER DEMO: projects the
                    // run's buffered [ADLER-DEMO] socket evidence at the end of the run.
                    // Observation only — a telemetry throw may never change the result.
                    try
                    {
                        ClassifierRunDemoInstruments.Current.Append(correlationId, _logger);
                    }
                    catch (Exception demoEx)
                    {
                        try { _logger.LogWarning(demoEx, "Classifier demo telemetry failed (observation only)"); } catch { }
                    }
                    var enrichedResponseStatus = enrichedResponse.Response.Status ?? string.Empty;
                    var enrichedResponseFailureDiagnosticNext = enrichedResponse.Response.FailureDiagnosticNext ?? string.Empty;
                    // A Failed response is restated as NeedsDecision only when all three
                    // conditions hold: the status is Failed, the next-step diagnostic is
                    // non-blank, and RepairPromptWouldSayAnything accepts it. Any other response
                    // takes the state computed by RunLifecycleCoordinator. Status and diagnostic
                    // are null-coalesced first, so missing values take the computed path.
                    var statusForRunState = string.Equals(enrichedResponseStatus, AgentRunStates.Failed, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(enrichedResponseFailureDiagnosticNext)
                        && RepairPromptWouldSayAnything(enrichedResponseFailureDiagnosticNext)
                        ? AgentRunStates.NeedsDecision
                        : RunLifecycleCoordinator.DetermineEffectiveRunStateStatus(enrichedResponse.Response, request);
                    // The run-state document is written before finalization, so pollers see the
                    // terminal state even if the finalize step does nothing.
                    AgentArtifactSurfaceCatalog.RecordRunState(
                        _workspaceExecutionContextAccessor.CurrentWorkspaceRoot, idGen.RunId, statusForRunState);
                    // ARBITRATION: the rule-carrying sibling describes the run
                    // AFTER the settle: CHECKPOINT (the resolver over the run scope)
                    // then ARTIFACTS (this run's final paths). Best-effort and capped.
                    // OWNER DISCLOSURE: the SAME stamp fans out per changed path
                    // into .garneto/change-memory/files/so any future
                    // session that touches a shared file reads whose day it is — best-effort too,
                    // a failed owner write never fails the run.
                    await ArbitrationRunCatchpoint.TryFinalizeAsync(
                        _workspaceExecutionContextAccessor.CurrentWorkspaceRoot, workspaceScope, idGen.RunId, statusForRunState,
                        enrichedResponse.Response, cancellationToken, stampRequest: request,
                        ownerRun: new ChangeOwnerRun(idGen.RunId, request.Input));
                    return enrichedResponse;
                }
            }
            finally
            {
                GarneTo.Api.Core.Agent.Runtime.ProviderInvocationGovernor.ExitRun();
            }
        }
        catch (Exception ex)
        {
            // This catch covers everything inside the outer try, including the policy evaluation,
            // checkpoint capture and RunCoreAsync. All of these end as a Failed response rather
            // than a thrown exception.
            totalTimer.Stop();
            // An exception with a blank message falls back to its type name, so the summary and
            // reason are never empty.
            var message = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
            // SANCTIONED CONTROL-FLOW EXCEPTION: must ride the
            // normal outer return pipeline (run-state stamping, workspace-target run document below,
            // response enrichment), so it becomes a DEFAULT (result) rather than a propagate.
            var response = new AgentResponse
            {
                Status = AgentRunStates.Failed,
                Summary = "RunLifecycleCoordinator threw: " + message,
                FailureStage = "OrchestratorEntryGuard",
                FailureReason = message,
                FailureCategory = FailureCategories.InternalError,
                FailureDiagnosticNext = "RunLifecycleCoordinator threw: " + message,
                FailureExceptionType = ex.GetType().FullName,
                FailureReachedPhase = FailureReachedPhases.Outer
            };
            // RUN STATE (failed-run terminality): the outer-exception return is a
            // narrow adversarial escape (now default arm, not experimental — bench did not
            // exercise it) rather than an execution failure, so it is
            // stamped outer. The wrap happens BEFORE the workspace-target document above,
            // so the file's stable `outcome: {status: "Failed"}` carries the exact
            // exception summary the client sees.
            var failedOuterEnrichedResponse = EnrichResponseTimings(
                GarneTo.Api.Core.Agent.ExecutionFailureHandling.FailureInference.WithOuterPhase(
                    response, idGen.CorrelationId, correlationId: idGen.CorrelationId, runId: idGen.RunId),
                idGen,
                executionElapsedMs: null,
                totalOperationElapsedMs: totalTimer.ElapsedMilliseconds);
            // The state here comes only from RunLifecycleCoordinator. The NeedsDecision rewrite
            // used on the normal path is not applied to outer failures, and no finalize step runs.
            AgentArtifactSurfaceCatalog.RecordRunState(
                _workspaceExecutionContextAccessor.CurrentWorkspaceRoot,
                idGen.RunId,
                RunLifecycleCoordinator.DetermineEffectiveRunStateStatus(failedOuterEnrichedResponse.Response, request));
            return failedOuterEnrichedResponse;
        }
    }
}
