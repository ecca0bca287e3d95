/*
 * Checks that the orchestrator refuses a run when any relevant code section in the request points
 * at a restricted path. The orchestrator gets real intent, task-type, state, prompt, risk and
 * policy services, with placeholders from AgentOrchestratorRunTests for the rest, and the response
 * must carry a PolicyDenied failure type.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;
using static GarneToApi.Tests.Orchestration.AgentOrchestratorRunTests;

namespace GarneToApi.Tests.Orchestration;

public class RunStartPolicyTests
{
    [Fact]
    public async Task A_restricted_path_anywhere_in_the_request_scope_vetoes_the_run_before_any_step()
    {
        // The policy service gets default AgentPolicyControlOptions, so any denial here comes from
        // its default rules, not from a configured list.
        var orchestrator = new AgentOrchestrator(new IntentParser(), new TaskTypeResolver(), Unused.Of<IAgentScopeResolutionService>(), new AgentExecutionStateService(),
            Unused.Of<GarneTo.Api.Core.Repository.IFileDiscoveryService>(), Unused.Of<IPlanGenerator>(), Unused.Of<IPlanExecutor>(), new PlainPromptResolver(),
            Unused.Of<IAgentExecutor>(), Unused.Of<IAgentValidator>(), new NoRisks(), Unused.Of<IScopedAutonomousWorkflowEngine>(), Unused.Of<IValidationLoopService>(),
            Unused.Of<ITestRunner>(), NullLogger<AgentOrchestrator>.Instance,
            policyControlService: new AgentPolicyControlService(Options.Create(new AgentPolicyControlOptions()), NullLogger<AgentPolicyControlService>.Instance));

        // The input text asks for nothing risky; only the config/.env path in RelevantSections is
        // expected to trigger the veto.
        var response = await orchestrator.RunAsync(new AgentRequest
        {
            Input = "Explain the settings",
            RelevantSections = [new CodeContextSection { Path = "config/.env" }],
            Context = new() { WorkspaceRoot = AgentOrchestratorRunTests.Workspace() }
        });

        // The veto arrives as a failure type string on the response, not as an exception.
        Assert.Equal("PolicyDenied", response.FailureType);
    }
}
