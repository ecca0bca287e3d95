using System.Text.Json;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.RepositoryAwareness;
using GarneTo.Api.Core.Agent.Verification;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent;

public sealed partial class LlmInvestigationLoop : ILlmInvestigationLoop, IContextProvider, IInvestigationReadDispatcher
{
    /// <summary>
    /// What one investigation run carries from turn to turn, shared by the steps the run hands it to.
    /// </summary>
    private sealed partial class InvestigationRunState
    {
        public LlmInvestigationLoop loop = null!;
        public LlmInvestigationRequest request = null!;
        public Func<AgentStreamEvent, Task>? onStream;
        public CancellationToken cancellationToken;
        public CancellationTokenSource timeoutCts = null!;
        public ILLMProvider provider = null!;
        public string workspaceRoot = string.Empty;

        public List<string> observations = [];
        public List<CodeContextSection> sections = [];
        public HashSet<string> files = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> visitedPaths = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> discoveredPaths = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> readFilePaths = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> missingReadPaths = new(StringComparer.OrdinalIgnoreCase);
        public List<InvestigationHypothesis> hypotheses = [];
        public HashSet<string> hypothesisVerificationGrants = new(StringComparer.Ordinal);
        public List<string> narrationSoFar = [];
        public string? lastDeclaredGoal;
        public string currentStepId = string.Empty;

        public Dictionary<string, CachedToolOutput> toolCache = new(StringComparer.Ordinal);
        public Dictionary<string, int> repeatedCallCounts = new(StringComparer.Ordinal);
        public ReadCoverage readCoverage = new();
        public BehaviourProbeBudget? dataProofBudget;
        public bool allowDataHandoff;

        public int callIndex;
        public int retryCount;
        public int unproductiveCallCount;
        public int correctionsUsed;
        public int postLocalizationCallCount;
        public int postLocalizationChurnCount;
        public int terminalExecutionCount;
        public List<ExecutionObservation> runtimeObservations = [];
        public string? standaloneObjectiveOutput;

        public RepositoryInvestigationSnapshot repositorySnapshot = null!;
        public InvestigationPlanState? areaPlan;
        public InvestigationAreaCoverageSnapshot? areaCoverage;
        public string? currentTargetArea;
        public bool deadlineFinalizationRequested;
        public bool confirmedCauseFinalizationRequested;
        public int turnsRefusedAfterConfirmation;

        // The steers already given once, by gate (and file, for a file read nearly whole), and
        // when the plan was last shown: a negative settled count means never.
        public HashSet<string> steersGiven = new(StringComparer.OrdinalIgnoreCase);
        public int lastSettledCountShown = -1;
        public int callsSinceShown;
        public int computedEliminationsSeen;
        public int computedEliminationChallenges;

        // The line ranges each read delivered, by file, so a read that would deliver them again is refused.
        public Dictionary<string, List<(int Start, int End)>> deliveredRanges = new(StringComparer.OrdinalIgnoreCase);

        public InvestigationState reasoningState = new();
        public string? pendingObservationId;
        public string? pendingQuestionId;
        public InvestigationToolAttempt? pendingFailedAttempt;

        /// <summary>
        /// Folds one executed tool result into the run. A command that ran is counted and kept as a
        /// runtime observation; a result that met the success criterion of a request for a
        /// long-running process marks the objective done (standaloneObjectiveOutput holds what it
        /// printed), so the run can finish with it.
        /// </summary>
        internal Task<ToolExecutionObservation> RecordAndEscalateAsync(ToolExecutionObservation result)
        {
            if (result.Runtime is { Ran: true } runtime)
            {
                terminalExecutionCount++;
                runtimeObservations.Add(new ExecutionObservation
                {
                    Id = InvestigationProtocol.ObservationId(result.Observation) ?? Guid.NewGuid().ToString("N"),
                    CallIndex = callIndex,
                    StepId = currentStepId,
                    Tool = ToolOf(result.Observation),
                    Command = runtime.Command ?? string.Empty,
                    WorkingDirectory = runtime.WorkingDirectory ?? string.Empty,
                    Ran = true,
                    ExitCode = runtime.ExitCode,
                    CapturedOutput = runtime.CapturedOutput,
                });
            }

            if (CompletesStandaloneLongRunningObjective(request, result.SuccessCriteriaMet))
                standaloneObjectiveOutput = result.Runtime?.CapturedOutput ?? string.Empty;

            return Task.FromResult(result);
        }

        private static string ToolOf(string observation)
        {
            try
            {
                using var document = JsonDocument.Parse(observation);
                return document.RootElement.ValueKind == JsonValueKind.Object
                    ? GetOptionalString(document.RootElement, "tool") ?? string.Empty
                    : string.Empty;
            }
            catch (JsonException)
            {
                return string.Empty;
            }
        }
    }
}
