/*
 * Each test builds an orchestrator around one recording model that tells the intent classifier's,
 * the interjection classifier's and the loop's prompts apart by their text. The orchestrator is
 * joined to the real investigation loop, scope resolution and interjection coordinator. The test
 * instance owns a temp folder, an interjection queue and a background process manager, all shared
 * with the orchestrator it builds. Dispose shuts down the processes and then deletes the folder.
 * The tests cover a code question answered by reading a file, a background command listed, read
 * and stopped through the worker controller, a message that steers a running task, and an
 * ambiguous target resolved by a clarification answer.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Controllers.Worker;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Interjection;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Timeline;
using GarneTo.Api.Core.Agent.Tools.Shell;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.Orchestration;

/// <summary>
/// The front of the run, ahead of the single-shot executor: the request classified, the
/// investigation loop run for the tasks it serves, steering drained into it, an ambiguous target
/// asked about. The orchestrator is joined with the classifier, loop and interjection coordinator
/// the worker registers; the model answers each prompt by what it asks.
/// </summary>
public class RunFrontTests : IDisposable
{
    /// <summary>
    /// A new temp folder for each test instance.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("orchfront-").FullName;
    /// <summary>
    /// The test and the coordinator share this queue, so an interjection the test enqueues reaches
    /// the running loop.
    /// </summary>
    private readonly AgentInterjectionQueue _interjections = new();
    /// <summary>
    /// The loop and the worker controller share this manager, so the controller lists and stops the
    /// commands the loop started.
    /// </summary>
    private readonly BackgroundProcessManager _processes = new();

    public void Dispose()
    {
        // Running commands are disposed, and the test waits for that to finish, before their
        // working folder is deleted.
        _processes.DisposeAsync().AsTask().Wait();
        Directory.Delete(_root, recursive: true);
    }

    private sealed class Approving : IActionGate
    {
        /// <summary>
        /// Approves every action as if the user had decided, so commands run without a pending
        /// decision.
        /// </summary>
        public Task<ActionDecision> RequestAsync(ActionRequest action, AgentRequest request, Func<AgentStreamEvent, Task> onStream, CancellationToken cancellationToken)
            => Task.FromResult(new ActionDecision(true, ActionDecisionSource.User, null));
    }

    /// <summary>The model: the classifier's, the loop's and the interjection classifier's prompts each get their reply.</summary>
    private static RunCoreJoinTests.RecordingProvider Model(string intent, Func<string, string> loop, string? modify = null) => new(body =>
        body.Contains("allowedIntents") ? $$"""{"intent":"{{intent}}","operation":"{{(intent == "RunCommand" ? "runCommand" : "none")}}","externalCapabilities":[{{(intent == "RunCommand" ? "\"longRunningProcess\"" : "")}}],"confidence":0.95,"disposition":"orchestrate"}"""
        : body.Contains("The user sent a message while you work") ? """{"kind":"steerNow","confidence":0.9,"acknowledgement":"I will also name the port."}"""
        : body.Contains("Objective:") ? loop(body)
        : modify ?? """{"content":"unused"}""");

    private AgentOrchestrator Orchestrator(RunCoreJoinTests.RecordingProvider model)
    {
        var index = new AgentOrchestratorRunTests.WorkspaceIndex(_root);
        var executor = new Executor(model, new ModifyResponseSanitizer(),
            new DiffService(new AnchorModificationEngine(new MethodCatalogService()), new EditScopeValidator(Options.Create(new EditScopeValidationOptions())),
                new MethodCatalogService(), index, NullLogger<DiffService>.Instance),
            NullPatchQualityScoringEngine.Instance, NullLogger<Executor>.Instance);
        // The loop uses the same model and index as the executor, the always-approving gate, and
        // the shared process manager.
        var loop = new LlmInvestigationLoop(model, index, NullAgentPolicyControlService.Instance, NullAgentAuditTrailService.Instance,
            new AgentTimelineService(), GarneTo.Api.Core.Agent.Memory.NullAgentMemoryService.Instance, NullLogger<LlmInvestigationLoop>.Instance,
            new Approving(), backgroundProcesses: _processes);
        // With an index rooted elsewhere, scope resolution has to search the workspace by file
        // name.
        var scope = new AgentScopeResolutionService(AgentOrchestratorRunTests.Unused.Of<GarneTo.Api.Core.Repository.IFileDiscoveryService>(), new NoIndex(),
            new PowerShellScopeFileSearchFallbackResolver(), Options.Create(new ScopeResolutionOptions()), NullLogger<AgentScopeResolutionService>.Instance);
        return new(new IntentParser(), new TaskTypeResolver(), scope,
            new AgentExecutionStateService(), AgentOrchestratorRunTests.Unused.Of<GarneTo.Api.Core.Repository.IFileDiscoveryService>(),
            AgentOrchestratorRunTests.Unused.Of<IPlanGenerator>(), AgentOrchestratorRunTests.Unused.Of<IPlanExecutor>(),
            new AgentOrchestratorRunTests.PlainPromptResolver(), executor, new Validator(NullLogger<Validator>.Instance), new AgentOrchestratorRunTests.NoRisks(),
            AgentOrchestratorRunTests.Unused.Of<IScopedAutonomousWorkflowEngine>(), AgentOrchestratorRunTests.Unused.Of<IValidationLoopService>(),
            AgentOrchestratorRunTests.Unused.Of<ITestRunner>(), NullLogger<AgentOrchestrator>.Instance,
            canonicalIntentClassifier: new CanonicalIntentClassifier(model, NullLogger<CanonicalIntentClassifier>.Instance),
            canonicalScopeResolver: new CanonicalScopeResolver(scope, NullLogger<CanonicalScopeResolver>.Instance),
            llmInvestigationLoop: loop,
            investigationDepthResolver: new InvestigationDepthResolver(),
            interjectionCoordinator: new RunInterjectionCoordinator(_interjections, new InterjectionClassifier(model, NullLogger<InterjectionClassifier>.Instance),
                model, NullLogger<RunInterjectionCoordinator>.Instance));
    }

    // An index for another folder, so the scope resolver searches the workspace by file name.
    private sealed class NoIndex : GarneTo.Api.Core.Repository.IRepositoryIndexService
    {
        public RepositoryIndexSnapshot GetSnapshot() => new() { RootPath = Path.GetTempPath() };

        public Task RefreshAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Every request uses session "s1", so a clarification answer sent later joins the same session
    /// as the question.
    /// </summary>
    private AgentRequest Ask(string input) => new() { Input = input, SessionId = "s1", Context = new() { WorkspaceRoot = _root } };

    [Fact]
    public async Task A_question_about_the_code_runs_the_loop_which_reads_the_file_the_model_names_and_answers()
    {
        File.WriteAllText(Path.Combine(_root, "calc.py"), "def add(a, b):\n    return a + b\n");
        File.WriteAllText(Path.Combine(_root, "main.py"), "from calc import add\n\nprint(add(2, 3))\n");
        // The loop's reply depends on whether main.py's text is already in the request. Until then
        // the model asks to read main.py, and afterwards it answers.
        var model = Model("Explain", body => body.Contains("from calc import add")
            ? """{"action":"final","kind":"direct_answer","content":"main.py imports add from calc.py and prints add(2, 3)."}"""
            : """{"action":"tool_call","tool":"read_file","arguments":{"path":"main.py"}}""");

        var response = await Orchestrator(model).RunAsync(Ask("explain how main.py uses add from calc.py"));

        Assert.StartsWith("main.py imports add from calc.py", response.Content);
        // At least one loop prompt carried main.py's contents, which shows that the read result
        // was fed back to the model.
        Assert.Contains(model.Seen, body => body.Contains("Objective:") && body.Contains("from calc import add"));
    }

    [Fact]
    public async Task A_command_asked_for_in_the_background_is_listed_with_its_output_and_stops_on_request()
    {
        var commands = new WorkerBackgroundCommandsController(_processes);
        var model = Model("RunCommand", body =>
            System.Text.RegularExpressions.Regex.IsMatch(body, @"bg_\w+\\u0027 was STOPPED BY THE USER") ? """{"action":"final","kind":"direct_answer","content":"Stopped as you asked."}"""
            : System.Text.RegularExpressions.Regex.Match(body, @"Started \\u0027(bg_\w+)") is { Success: true } started
                ? $$$"""{"action":"tool_call","tool":"wait_for_background_output","arguments":{"handle":"{{{started.Groups[1].Value}}}","readyPattern":"never printed","timeoutSeconds":60}}"""
            : """{"action":"tool_call","tool":"start_background_command","arguments":{"command":"echo serving; sleep 60","successCriteria":"It keeps serving."}}""");

        // The run is left running so the test can watch it through the controller.
        var run = Orchestrator(model).RunAsync(Ask("start echo serving in the background"));
        WorkerBackgroundCommand? listed = null;
        // Polls every 100 ms until a command is listed as running, or stops early if the run has
        // already ended.
        while (listed?.IsRunning != true && !run.IsCompleted)
        {
            await Task.Delay(100);
            listed = ((WorkerBackgroundCommandListResponse)((OkObjectResult)commands.List().Result!).Value!).Running.FirstOrDefault();
        }

        // Its output is read while it runs; it is stopped once the shell is past its login profile.
        WorkerBackgroundCommandOutput Output() => (WorkerBackgroundCommandOutput)((OkObjectResult)commands.Output(listed!.Handle).Result!).Value!;
        // Waits up to 600 polls of 100 ms (60 seconds) for "serving" to appear in the output.
        for (var waited = 0; !Output().Output.Contains("serving") && waited < 600; waited++) await Task.Delay(100);
        Assert.Contains("serving", Output().Output);
        // Stopping the command ends the loop's wait, and the model's final answer then becomes the
        // run's content. The test allows 30 seconds for this.
        commands.Stop(listed!.Handle);
        Assert.Equal("Stopped as you asked.", (await run.WaitAsync(TimeSpan.FromSeconds(30))).Content);
    }

    [Fact]
    public async Task An_interjection_reaches_the_running_task_and_shows_in_its_events()
    {
        File.WriteAllText(Path.Combine(_root, "server.py"), "PORT = 8080\n");
        // The loop keeps reading server.py until a request contains the interjection text, then
        // gives its final answer.
        var model = Model("Explain", body => body.Contains("also name the port")
            ? """{"action":"final","kind":"direct_answer","content":"It serves on port 8080."}"""
            : """{"action":"tool_call","tool":"read_file","arguments":{"path":"server.py"}}""");
        var events = new List<AgentStreamEvent>();

        // Only the first event is checked, so the interjection is queued at most once, and only if
        // that event carries a task id.
        var response = await Orchestrator(model).RunAsync(Ask("explain what server.py does"), streamEvent =>
        {
            // The user writes while the task runs.
            if (events.Count == 0 && streamEvent.TaskId is { } taskId) _interjections.Enqueue(taskId, new AgentInterjection { Prompt = "also name the port" });
            events.Add(streamEvent);
            return Task.CompletedTask;
        });

        Assert.Equal("It serves on port 8080.", response.Content);
        // The run reports that the message steered it, through an "interjection_steered" event.
        Assert.Contains(events, streamEvent => streamEvent.EventName == "interjection_steered");
    }

    [Fact]
    public async Task An_ambiguous_target_is_asked_about_and_the_answer_carries_the_run_on()
    {
        // Two folders each hold a util.py with a greet function, so the file name alone does not
        // pick one.
        Directory.CreateDirectory(Path.Combine(_root, "a"));
        Directory.CreateDirectory(Path.Combine(_root, "b"));
        File.WriteAllText(Path.Combine(_root, "a", "util.py"), "def greet(name):\n    return \"hi \" + name\n");
        File.WriteAllText(Path.Combine(_root, "b", "util.py"), "def greet(name):\n    return \"hello \" + name\n");
        // The loop first asks which util.py is meant. Its single option's value is the text that,
        // when sent back, makes the loop answer. The modify reply supplies the edit for a/util.py
        // to the executor.
        var model = Model("RepoModify", body =>
            body.Contains("Clarification approved") ? """{"action":"final","kind":"direct_answer","content":"greet in a/util.py is the one."}"""
            : """{"action":"final","kind":"clarification_request","content":"Which util.py?","options":[{"label":"a/util.py","value":"Clarification approved: change greet in a/util.py to say hey"}]}""",
            modify: """{"edits":[{"targetPath":"a/util.py","search":"return \"hi \" + name","replace":"return \"hey \" + name"}]}""");

        var asked = await Orchestrator(model).RunAsync(Ask("change greet in util.py to say hey"));
        Assert.Equal("clarification_required", asked.Type);
        // The test sends the option's value back as the user's next input.
        var answer = Assert.Single(asked.ClarificationOptions).Value;

        // A new orchestrator handles the answer, in the same session and workspace.
        var answered = await Orchestrator(model).RunAsync(Ask(answer));
        Assert.NotEqual("clarification_required", answered.Type);
        // The changed line must show up in the diff, or in the content if there is no diff.
        Assert.Contains("return \"hey \" + name", answered.Diff ?? answered.Content);
    }
}
