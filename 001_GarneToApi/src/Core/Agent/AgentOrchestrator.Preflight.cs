using System.Text;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.TestGeneration;

namespace GarneTo.Api.Core.Agent;

public sealed partial class AgentOrchestrator
{
    // The build tools a run command uses; the preflight and the fix orchestrator are created on
    // first use and kept for the run.
    private GarneTo.Api.Core.Agent.Build.BuildPreflightService? _buildPreflightService;
    private readonly GarneTo.Api.Core.Agent.Build.BuildExecutionEngine _buildExecutionEngine = new(new ProcessBuildCommandRunner());
    private readonly BuildErrorClassifier _buildClassifier = new();
    private readonly BuildFixService _buildFixService = new(new ProcessBuildCommandRunner());
    private readonly BuildFixCompletionVerifier _buildFixCompletionVerifier = new();
    private BuildFixOrchestrator? _buildFixOrchestrator;

    /// <summary>
    /// When the investigation named cause sites, the bypass may edit only one of them; with none
    /// named, nothing narrows the target.
    /// </summary>
    internal static bool BypassMayTargetFile(IReadOnlyList<string>? rootCauseSites, string targetPath)
    {
        var sites = rootCauseSites?.Where(site => !string.IsNullOrWhiteSpace(site)).ToArray() ?? [];
        return sites.Length == 0
            || sites.Any(site => Patching.RootCauseSiteResolver.RefersToSameFile(site, targetPath));
    }

    /// <summary>
    /// Another pass runs only while budget remains and the pass left work open: it ran, did not end
    /// on a provider failure, a timeout or a question to the user, and neither finished nor
    /// satisfied the contract.
    /// </summary>
    internal static bool ShouldRunAnotherInvestigationPass(
        LlmInvestigationResult passResult,
        LlmInvestigationResult accumulated,
        bool passFinished,
        int pass,
        int maxPasses)
        => pass < maxPasses
            && passResult.Ran
            && !passFinished
            && !accumulated.ContractSatisfied
            && !passResult.ProviderFailureTerminal
            && !passResult.TimedOut
            && !passResult.PauseRequested
            && !string.Equals(passResult.FinalKind, "clarification_request", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A fix whose investigation settled on a cause, with no reproducing test yet, puts that cause
    /// to a test before anything is changed.
    /// </summary>
    internal static bool ShouldPutTheCauseToATest(LlmInvestigationResult accumulated, TaskType taskType)
        => taskType == TaskType.Fix
            && accumulated.CauseStanding != InvestigationCauseStanding.None
            && accumulated.ReproducingTest is null
            && HypothesisReproduction.LeadSite(accumulated) is not null;

    /// <summary>
    /// The failing test the request hands over (its path, why it reproduces the report, and the
    /// output it failed with). Null when the request names none or the file is not in the workspace.
    /// </summary>
    internal static RedGateResult? RequestedFailingTest(AgentRequest request)
    {
        var path = request.CarriedFailingTestPath;
        var content = ReadWorkspaceTest(request.Context?.WorkspaceRoot, path);
        if (content is null)
        {
            return null;
        }

        var why = request.CarriedFailingTestWhy ?? string.Empty;
        return new RedGateResult(
            RedGateOutcome.FailedAsExpected,
            new ScenarioTest(path!, content, why, PreExisting: true),
            why,
            RunOutput: request.CarriedFailingTestOutput);
    }

    /// <summary>
    /// The test the continued run watched fail for the expected reason, while its file is still in
    /// the workspace; it is re-read so the test carried on is the one on disk.
    /// </summary>
    internal static RedGateResult? CarriedFailingTest(LlmInvestigationResult? continuedFrom, string? workspaceRoot)
    {
        if (continuedFrom?.ReproducingTest is not { Outcome: RedGateOutcome.FailedAsExpected, Test: { } test } carried)
        {
            return null;
        }

        var content = ReadWorkspaceTest(workspaceRoot, test.RelativePath);
        return content is null ? null : carried with { Test = test with { Content = content } };
    }

    private static string? ReadWorkspaceTest(string? workspaceRoot, string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }

        var fullPath = Path.GetFullPath(Path.Combine(workspaceRoot, relativePath));
        return File.Exists(fullPath) ? File.ReadAllText(fullPath) : null;
    }

    /// <summary>
    /// The user's requests still open in this workspace, with the ids the model reports back in
    /// capturedRequests. Empty when there is no ledger, no workspace or nothing open.
    /// </summary>
    private string DescribeOpenRequests(AgentRequest request)
    {
        var workspaceRoot = request.Context?.WorkspaceRoot;
        if (_capturedRequests is null || string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return string.Empty;
        }

        var open = _capturedRequests.Open(workspaceRoot, request.SessionId);
        if (open.Count == 0)
        {
            return string.Empty;
        }

        var text = new StringBuilder("OPEN USER REQUESTS - report each id in capturedRequests with state done|deferred|dropped and a factual note:");
        foreach (var captured in open)
        {
            text.AppendLine().Append("- [").Append(captured.Id).Append("] (")
                .Append(captured.Kind == Requests.CapturedRequestKind.Steer ? "change of direction" : "note")
                .Append(") ").Append(captured.Text);
        }

        return text.ToString();
    }
}
