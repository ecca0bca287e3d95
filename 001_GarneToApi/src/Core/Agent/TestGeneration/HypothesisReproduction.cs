/*
 * Turns an investigation's unconfirmed leading lead into a scenario test and, when such a test
 * passes, asks a model whether it really did what the user reported. ReproduceAsync gathers the
 * diagnosis, the lead's file and the code the investigation read there, then hands them to the
 * test-first gate, which writes and runs the test. Each test write is routed back through
 * MayWriteAsync, so a configured action gate can refuse it. PerformedTheReportedActionAsync is a
 * separate call made on a passing result. The static helpers read a gate result against the same
 * investigation: which result to keep, whether it ran through the lead's file, and how to phrase
 * it as evidence.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Patching;
using GarneTo.Api.Core.Agent.Usage;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.TestGeneration;

public interface IHypothesisReproduction
{
    Task<RedGateResult?> ReproduceAsync(
        AgentRequest request,
        LlmInvestigationResult investigation,
        Func<AgentStreamEvent, Task> onStream,
        CancellationToken cancellationToken);

    /// <summary>
    /// The default answers null, meaning no judgement, so an implementation that cannot judge need
    /// not override it.
    /// </summary>
    public Task<bool?> PerformedTheReportedActionAsync(
        AgentRequest request,
        LlmInvestigationResult investigation,
        RedGateResult passing,
        CancellationToken cancellationToken)
        => Task.FromResult<bool?>(null);
}

/// <summary>
/// Puts a cause that has not been proven to a test - which is what proves it.
/// </summary>
/// <remarks>
/// The test is written for the reported scenario through the code the
/// investigation's leading lead points at, so running it settles whether the
/// symptom happens there. Writing the test file goes through the action gate
/// when one is configured.
/// </remarks>
public sealed class HypothesisReproduction : IHypothesisReproduction
{
    /// <summary>
    /// Both limits keep the head of the text and drop the rest: blamed code is cut to its first
    /// 6000 characters and a judged test to its first 12000.
    /// </summary>
    private const int MaxBlamedCodeCharacters = 6000;
    private const int MaxJudgedTestCharacters = 12000;

    /// <summary>
    /// Only the boolean performedTheReportedAction is read from the reply; the requested "why"
    /// sentence is never used here.
    /// </summary>
    private const string JudgePrompt =
        "You judge one thing: whether a test performed the action a user reported.\r\n" +
        "\r\n" +
        "A test that PASSED before any fix is evidence against the suspected cause only if it did what the user did.\r\n" +
        "\"performedTheReportedAction\" is true only when the test performs the same action the user reported, through\r\n" +
        "the same entry point or path they named. It is false when the test performs a similar action through another\r\n" +
        "path (especially one the user says already works), or seeds the action's effect before measuring, or never\r\n" +
        "performs the action at all.\r\n" +
        "\r\n" +
        "Reply with JSON only: {\"performedTheReportedAction\": true|false, \"why\": \"one sentence\"}";

    private readonly TestFirstGate _gate;
    private readonly ILLMProviderFactory _providerFactory;
    /// <summary>
    /// When null, every test write is allowed without asking.
    /// </summary>
    private readonly IActionGate? _actionGate;
    private readonly ILogger<HypothesisReproduction>? _logger;

    public HypothesisReproduction(
        TestFirstGate gate,
        ILLMProviderFactory providerFactory,
        IActionGate? actionGate = null,
        ILogger<HypothesisReproduction>? logger = null)
    {
        _gate = gate;
        _providerFactory = providerFactory;
        _actionGate = actionGate;
        _logger = logger;
    }

    public async Task<RedGateResult?> ReproduceAsync(
        AgentRequest request,
        LlmInvestigationResult investigation,
        Func<AgentStreamEvent, Task> onStream,
        CancellationToken cancellationToken)
    {
        // Disposal ends the timing on every exit, so the early returns and the failure path are
        // also counted under the proof phase.
        using var phase = RunPhaseTiming.Measure(RunPhase.Proof);

        var workspaceRoot = request.Context?.WorkspaceRoot;
        var diagnosis = InvestigationDiagnosis.ComposeForChange(investigation);
        var site = LeadSite(investigation);
        // All three are needed to aim a test, so a null result here means no attempt was made, not
        // that a test failed.
        if (string.IsNullOrWhiteSpace(workspaceRoot) ||
            string.IsNullOrWhiteSpace(diagnosis) ||
            string.IsNullOrWhiteSpace(site))
        {
            return null;
        }

        var instructions = new List<string>
        {
            "The investigation's leading lead is NOT confirmed. Write the test for the REPORTED SCENARIO through the code it points at, so running it settles whether the symptom happens there:\n" + diagnosis,
        };

        // Takes the first investigation section that read the lead's file and has content; when
        // none exists, the instructions carry only the diagnosis.
        var blamedCode = investigation.Sections
            .Where(section => RootCauseSiteResolver.RefersToSameFile(section.Path, site) &&
                              !string.IsNullOrWhiteSpace(section.Content))
            .Select(section => section.Content)
            .FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(blamedCode))
        {
            instructions.Add(
                "The code where the lead points, as the investigation read it:\n" +
                (blamedCode.Length > MaxBlamedCodeCharacters ? blamedCode[..MaxBlamedCodeCharacters] : blamedCode));
        }

        try
        {
            // The user's original words are preferred over the current input. The callback lets
            // the gate ask permission before each write, and the files the diagnosis names go
            // along with the site.
            var result = await _gate.EstablishAsync(
                request.OriginalInput ?? request.Input ?? string.Empty,
                workspaceRoot,
                _providerFactory.Create(request.UseLocal),
                instructions,
                cancellationToken,
                site,
                (test, token) => MayWriteAsync(request, test, onStream, token),
                FilesTheDiagnosisNames(investigation),
                null,
                null).ConfigureAwait(false);

            _logger?.LogInformation(
                "Unconfirmed cause put to a test. site={Site} outcome={Outcome} test={Test}",
                site, result.Outcome, result.Test?.RelativePath ?? "<none>");
            return result;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure other than cancellation becomes a null result, so a broken reproduction
            // does not abort the caller; cancellation still propagates.
            _logger?.LogWarning(exception, "The unconfirmed cause could not be put to a test.");
            return null;
        }
    }

    /// <summary>
    /// Each neighbour test that failed on the unchanged code becomes a notice. It carries the
    /// neighbour's own explanation or, when that is blank, a sentence naming the test. A null
    /// result or no neighbours gives an empty list.
    /// </summary>
    internal static IReadOnlyList<InvestigationNotice> NoticesFrom(RedGateResult? result)
    {
        if (result?.NeighbourFailures is { Count: > 0 } neighbours)
        {
            return neighbours
                .Select(neighbour => new InvestigationNotice(
                    string.IsNullOrWhiteSpace(neighbour.Shows)
                        ? "the test " + neighbour.Test + " fails on the code as it is"
                        : neighbour.Shows,
                    result.Test?.RelativePath,
                    "a test for a case you did not report failed on the code as it is, before any change",
                    null))
                .ToArray();
        }

        return Array.Empty<InvestigationNotice>();
    }

    /// <summary>
    /// A confirming test wins, then a reproduction. The last attempt is kept only when it failed
    /// for another reason. For example, with no confirming test, no reproduction and a last attempt
    /// that passed, nothing is carried.
    /// </summary>
    internal static RedGateResult? TestToCarry(
        RedGateResult? confirming,
        RedGateResult? reproduction,
        RedGateResult? lastAttempt)
        => confirming
           ?? reproduction
           ?? (lastAttempt is { Outcome: RedGateOutcome.FailedForAnotherReason } ? lastAttempt : null);

    /// <summary>
    /// Answers true or false only when the model's JSON holds a boolean performedTheReportedAction.
    /// A missing test, empty content, an empty or non-object reply, a non-boolean value or any
    /// non-cancellation error all give null, meaning undecided.
    /// </summary>
    public async Task<bool?> PerformedTheReportedActionAsync(
        AgentRequest request,
        LlmInvestigationResult investigation,
        RedGateResult passing,
        CancellationToken cancellationToken)
    {
        var test = passing.Test;
        if (test is null || string.IsNullOrWhiteSpace(test.Content))
        {
            return null;
        }

        var reported = request.OriginalInput ?? request.Input ?? string.Empty;
        var content = test.Content.Length > MaxJudgedTestCharacters
            ? test.Content[..MaxJudgedTestCharacters]
            : test.Content;

        try
        {
            var response = await _providerFactory.Create(request.UseLocal).ExecuteAsync(
                new LlmExecutionRequest
                {
                    TaskType = TaskType.Generate,
                    PromptType = PromptType.ExecutionPrompt,
                    TemplateId = "judge.reproduction.action.v1",
                    Profile = LlmExecutionProfile.Structured,
                    ResponseFormat = LlmResponseFormat.JsonObject,
                    ThinkingLevel = ThinkingLevel.None,
                    MaxCompletionTokens = 300,
                    Messages =
                    [
                        new PromptMessage { Role = "system", Content = JudgePrompt },
                        new PromptMessage
                        {
                            Role = "user",
                            Content = $"What the user reported:\n{reported}\n\nThe test ({test.RelativePath}):\n```\n{content}\n```",
                        },
                    ],
                },
                cancellationToken).ConfigureAwait(false);

            // A structured object payload is preferred over the raw text; text that is not valid
            // JSON makes Parse throw, which lands in the catch and yields null.
            var json = response.Payload.ValueKind == JsonValueKind.Object
                ? response.Payload.GetRawText()
                : response.TextContent;
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("performedTheReportedAction", out var performed) &&
                   (performed.ValueKind is JsonValueKind.True or JsonValueKind.False)
                ? performed.GetBoolean()
                : null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger?.LogWarning(exception, "Could not judge whether the passing test performed the reported action.");
            return null;
        }
    }

    /// <summary>
    /// Collects every file the investigation ties to the diagnosis: evidence files of hypotheses
    /// not rejected, both evidence lists, and the resolved root-cause sites. Blank paths are
    /// dropped, and paths that differ only in case collapse to the first spelling seen.
    /// </summary>
    public static IReadOnlyList<string> FilesTheDiagnosisNames(LlmInvestigationResult investigation)
        => investigation.Hypotheses
            .Where(hypothesis => hypothesis.Status != InvestigationHypothesisStatus.Rejected)
            .SelectMany(hypothesis => hypothesis.EvidenceFiles)
            .Concat(investigation.ValidatedEvidence.Select(e => e.File))
            .Concat(investigation.Evidence.Select(e => e.File))
            .Concat(RootCauseSiteResolver.Resolve(investigation))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// The first resolved root-cause site, falling back to the first file the investigation lists;
    /// null only when both are empty.
    /// </summary>
    public static string? LeadSite(LlmInvestigationResult investigation)
        => RootCauseSiteResolver.Resolve(investigation).FirstOrDefault()
           ?? investigation.Files.FirstOrDefault();

    /// <summary>
    /// True only when the test names the files it exercises and one of them is the lead's file; a
    /// test that names none never counts.
    /// </summary>
    public static bool ExercisesTheLead(RedGateResult reproduction, LlmInvestigationResult investigation)
    {
        var site = LeadSite(investigation);
        return site is not null &&
               reproduction.Test?.Exercises is { Count: > 0 } exercised &&
               exercised.Any(file => RootCauseSiteResolver.RefersToSameFile(file, site));
    }

    /// <summary>
    /// This is not the negation of ExercisesTheLead: a test that names no exercised files counts as
    /// neither, so only a test known to run through other files runs elsewhere.
    /// </summary>
    public static bool RunsElsewhere(RedGateResult reproduction, LlmInvestigationResult investigation)
        => reproduction.Test?.Exercises is { Count: > 0 } &&
           !ExercisesTheLead(reproduction, investigation);

    /// <summary>
    /// Builds the message saying the symptom reproduces off the lead's path. It includes the
    /// focused command to rerun the test when its suite is known, and only the last 1500 characters
    /// of its output.
    /// </summary>
    public static string DescribeAsEvidence(RedGateResult reproduction, LlmInvestigationResult investigation)
    {
        var test = reproduction.Test;
        var exercised = test.Exercises is { Count: > 0 } files
            ? string.Join(", ", files)
            : "code its author did not name";
        var command = reproduction.Suite is { } suite
            ? suite.Command + " " + DeclaredTestSuiteRunner.FocusArguments(suite, test.RelativePath)
            : null;
        var output = reproduction.RunOutput ?? string.Empty;
        if (output.Length > 1500)
        {
            output = output[^1500..];
        }

        return "A test of the reported scenario FAILS before any change, so the symptom is real - but it runs through " +
               exercised + ", not " + (LeadSite(investigation) ?? "the file your lead points at") +
               " where your leading lead points. The test is " + test.RelativePath +
               (command == null ? string.Empty : " (run it with: " + command + ")") +
               ". It fails with:" + Environment.NewLine + output + Environment.NewLine +
               "The cause is on the path this test runs through: follow it there.";
    }

    /// <summary>
    /// The approval hook the gate calls before writing a test file; its answer decides whether the
    /// write happens.
    /// </summary>
    private async Task<bool> MayWriteAsync(
        AgentRequest request,
        ScenarioTest test,
        Func<AgentStreamEvent, Task> onStream,
        CancellationToken cancellationToken)
    {
        if (_actionGate is null)
        {
            return true;
        }

        // The owner falls back from the task id to the session id, then to an empty string.
        var owner = request.OwnerTaskId ?? request.SessionId ?? string.Empty;
        // The write is described as a create_file call with the test's path and content. A fresh
        // GUID makes its id unique per attempt, and the action is flagged as the agent's own test
        // file.
        var action = ActionFacts.From(
            $"{owner}:reproduce:{Guid.NewGuid():N}",
            owner,
            request.SessionId,
            AgentToolCatalog.Get("create_file"),
            JsonSerializer.SerializeToElement(new { path = test.RelativePath, content = test.Content }),
            request.Context?.WorkspaceRoot ?? string.Empty,
            test.Why) with { OwnTestFile = true };

        var decision = await _actionGate.RequestAsync(action, request, onStream, cancellationToken).ConfigureAwait(false);
        return decision.Approved;
    }
}
