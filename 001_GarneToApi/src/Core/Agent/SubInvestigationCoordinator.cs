/*
 * Runs each sub-question as its own child investigation and returns one report per question, in
 * input order. First it checks three things: a parent that is already a sub-investigation or a
 * disabled setting gives every question "notAvailable", and a run budget that refuses the batch
 * gives every question "budgetExhausted". Otherwise a semaphore lets up to three children run at a
 * time. Each child checks its seed files against the workspace, installs its own
 * SubInvestigationLimits in the ambient slot and runs a freshly scoped ILlmInvestigationLoop. Its
 * outcome goes to run.Finish and is sent to the stream as a system_step event.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Contracts.Security;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Fans a bounded list of independent read-only questions out to child
/// investigation loops and folds only their structured reports back in.
/// </summary>
public sealed class SubInvestigationCoordinator(
    IServiceScopeFactory scopes,
    IConfiguration? configuration = null)
{
    /// <summary>
    /// Budget used when neither the caller nor SubInvestigationRunBudget.Current supplies one.
    /// Because it is a single field, every fallback call on this coordinator instance shares it.
    /// </summary>
    private readonly SubInvestigationRunBudget _fallback = new(72000);

    /// <summary>
    /// Defaults to true when there is no configuration or the key is missing.
    /// </summary>
    public bool Enabled => configuration?.GetValue(
        "Investigation:SubInvestigations:Enabled",
        true) ?? true;

    public async Task<IReadOnlyList<SubInvestigationReport>> RunAsync(
        IReadOnlyList<InvestigationSubQuestion> questions,
        LlmInvestigationRequest parent,
        SubInvestigationRunBudget? run,
        Func<AgentStreamEvent, Task>? stream,
        CancellationToken token)
    {
        // Precedence is the explicit argument, then the ambient Current, then this instance's
        // fallback.
        run ??= SubInvestigationRunBudget.Current ?? _fallback;
        // Children are launched with SubInvestigation set, so a child that calls back in gets
        // "notAvailable". This keeps fan-out to one level.
        if (parent.SubInvestigation is not null || !Enabled)
        {
            return questions.Select(q => Report(q, "notAvailable")).ToArray();
        }

        // TryStart sees the whole batch before anything runs. If it refuses, no child starts at
        // all.
        if (!run.TryStart(questions))
        {
            return questions
                .Select(q => Report(q, "budgetExhausted"))
                .ToArray();
        }

        // A configured value of 8 becomes 3 and 0 becomes 1, so at most three children run
        // together.
        var width = Math.Clamp(
            configuration?.GetValue(
                "Investigation:SubInvestigations:Concurrency",
                3) ??
            3,
            1,
            3);
        using var slots = new SemaphoreSlim(width);
        // One id is shared by all siblings of this call, so child ids look like
        // "T1:sub:<runId>:q2" and stay distinct across repeated runs.
        var runId = Guid.NewGuid().ToString("N");
        var tasks = questions.Select(async question =>
        {
            try
            {
                // If cancellation hits while waiting, no slot was taken, so the question is
                // finished as cancelled here. The later finally, which releases a slot, is never
                // reached.
                await slots.WaitAsync(token);
            }
            catch (OperationCanceledException)
            {
                run.Finish(Report(question, "cancelled"));
                throw;
            }
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Each child gets its own limits bound to the shared run. The tokens-per-child setting
            // defaults to 24000 and is clamped to 1000..80000.
            var budget = new SubInvestigationLimits(
                run,
                Math.Clamp(configuration?.GetValue(
                    "Investigation:SubInvestigations:TokensPerChild",
                    24000) ??
                    24000,
                    1000,
                    80000),
                4,
                6,
                4096);
            var childId = parent.TaskId + ":sub:" + runId + ":" + question.Id;
            // Reports child progress under the owner task id so it appears beside the top-level
            // task. When there is no stream this does nothing.
            async Task Relay(string outcome)
            {
                await (stream?.Invoke(new AgentStreamEvent
                {
                    Type = "event",
                    EventName = "system_step",
                    TaskId = parent.OwnerTaskId ?? parent.TaskId,
                    SystemStep = new AgentSystemStep
                    {
                        Id = childId,
                        Kind = "subInvestigation",
                        Subject = question.Question,
                        Outcome = outcome,
                    },
                }) ?? Task.CompletedTask);
            }
            // The previous ambient limits are saved and put back in the finally, so code after
            // this child sees the value it had before.
            var prior = SubInvestigationLimits.Ambient.Value;
            SubInvestigationLimits.Ambient.Value = budget;
            SubInvestigationReport report;
            try
            {
                // The deadline is linked to the caller's token and lasts 1 to 120 seconds (default
                // 60). Caller cancellation is rethrown as "cancelled", while a deadline-only
                // cancellation falls to the general catch and becomes "timedOut".
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(
                    configuration?.GetValue(
                        "Investigation:SubInvestigations:TimeoutSeconds",
                        60) ??
                    60,
                    1,
                    120)));
                foreach (var scoped in question.Files)
                {
                    // GetFullPath collapses "..", so a seed such as "../x.cs" resolves outside the
                    // root and fails the prefix check below.
                    var candidate = Path.GetFullPath(Path.Combine(
                        parent.WorkspaceRoot,
                        scoped));
                    // The root is trimmed and then given exactly one separator so the match needs
                    // a directory boundary. With root "/w", the path "/wx/a.cs" does not match
                    // "/w/".
                    var bareRoot = Path.GetFullPath(parent.WorkspaceRoot)
                        .TrimEnd(Path.DirectorySeparatorChar);
                    var rootPrefix = bareRoot + Path.DirectorySeparatorChar;
                    if (!candidate.StartsWith(
                            rootPrefix,
                            OperatingSystem.IsWindows()
                                ? StringComparison.OrdinalIgnoreCase
                                : StringComparison.Ordinal) ||
                        !File.Exists(candidate))
                    {
                        // This exception is not one of the rethrown kinds, so the general catch
                        // turns it into a "failed" report.
                        throw new InvalidDataException(
                            "subInvestigationSeedPathUnavailable");
                    }

                    // Walks from the file up through its parent directories and rejects any
                    // reparse point. With root "/w" and file "/w/a/b.cs" it checks "/w/a/b.cs" and
                    // "/w/a", then stops at "/w" because that is shorter than "/w/".
                    for (var current = candidate;
                         current is not null && current.Length >= rootPrefix.Length;
                         current = Path.GetDirectoryName(current))
                    {
                        if ((File.GetAttributes(current) &
                             FileAttributes.ReparsePoint) != 0)
                        {
                            throw new InvalidDataException(
                                "subInvestigationLinkedSeedPath");
                        }
                    }
                }

                // "running" is sent only after every seed file has passed.
                await Relay("running");
                // Each child gets its own DI scope, so concurrent children do not share scoped
                // services.
                using var scope = scopes.CreateScope();
                var loop = scope.ServiceProvider
                    .GetRequiredService<ILlmInvestigationLoop>();
                // The child request copies the parent but removes session, conversation, memory,
                // images and document writes, and uses the question as its objective. At most
                // three existing sections are kept, those whose path is among the question's files
                // and whose content is 6000 characters or less. Each is copied through a JSON
                // round trip, so the child gets its own instances.
                var result = await loop.InvestigateAsync(
                    parent with
                    {
                        TaskId = childId,
                        OwnerTaskId =
                            parent.OwnerTaskId ?? parent.TaskId,
                        SessionId = null,
                        Objective = question.Question,
                        ObjectiveIdentity = question.Question,
                        Conversation = null,
                        ProjectMemory = null,
                        ScopedFiles = question.Files,
                        AllowDocumentWrites = false,
                        DeliverablePath = null,
                        Images =
                            Array.Empty<AgentImageAttachment>(),
                        ExistingSections = parent.ExistingSections
                            .Where(s =>
                                s.Content.Length <= 6000 &&
                                question.Files.Contains(
                                    s.Path ?? "",
                                    StringComparer.OrdinalIgnoreCase))
                            .Take(3)
                            .Select(s => JsonSerializer.Deserialize<
                                CodeContextSection>(JsonSerializer.Serialize(s))!)
                            .ToArray(),
                        ContinuedFrom = null,
                        ContinuationEvidence = null,
                        ExternalCapability =
                            ExternalCapabilityNeed.None,
                        IntentKind = "RepoAnalysis",
                        TaskType = GarneTo.Api.Core.Agent.Models.TaskType.Review,
                        InvestigationIntent =
                            InvestigationIntent.RepositoryDiscovery,
                        InvestigationContract =
                            InvestigationContract.Empty,
                        Mode = InvestigationMode.Standard,
                        SubInvestigation = budget,
                    },
                    item =>
                    {
                        // Events forwarded from the child are re-tagged in place with the owner
                        // task id before being passed on.
                        item.TaskId = parent.OwnerTaskId ?? parent.TaskId;
                        return stream?.Invoke(item) ?? Task.CompletedTask;
                    },
                    null,
                    deadline.Token);
                // The first matching status wins, in this order: budgetExhausted, providerFailed,
                // malformed, timedOut. "completed" needs a Complete state, a direct_answer or
                // root_cause kind, context that is not Insufficient, and non-blank content. For
                // example, a complete root_cause with empty content is reported as "partial". Each
                // piece of evidence is stamped with the question id.
                report = new SubInvestigationReport(
                    question.Id,
                    question.Question,
                    result.SubInvestigationBudgetExhausted
                        ? "budgetExhausted"
                        : result.ProviderInterrupted ||
                          result.ProviderFailureTerminal
                            ? "providerFailed"
                            : result.InvalidJsonError
                                ? "malformed"
                                : result.TimedOut
                                    ? "timedOut"
                                    : result.CompletionState ==
                                          CompletionState.Complete &&
                                        result.FinalKind is "direct_answer" or
                                            "root_cause" &&
                                        result.ContextSufficiency !=
                                            InvestigationContextSufficiency.Insufficient &&
                                        !string.IsNullOrWhiteSpace(
                                            result.FinalContent)
                                        ? "completed"
                                        : "partial",
                    result.FinalContent,
                    result.ValidatedEvidence.Select(
                        e => e with { SourceInvestigationId = question.Id })
                        .ToArray(),
                    result.Sections,
                    result.Files,
                    budget.Calls,
                    budget.Input,
                    budget.Output,
                    budget.Charged,
                    clock.Elapsed.TotalMilliseconds,
                    result.ProviderFailureMessage);
            }
            catch (OperationCanceledException) when
                (token.IsCancellationRequested)
            {
                // On caller cancellation the usage so far is recorded and the exception is
                // rethrown, which makes the whole WhenAll fail. The finally still releases the
                // slot.
                run.Finish(Report(question, "cancelled") with
                {
                    Calls = budget.Calls,
                    InputTokens = budget.Input,
                    OutputTokens = budget.Output,
                    ReservedTokens = budget.Charged,
                    DurationMs = clock.Elapsed.TotalMilliseconds,
                });
                throw;
            }
            catch (ManagedCreditsExhaustedException)
            {
                // Credit exhaustion is also recorded with its usage and then rethrown, so it
                // leaves RunAsync instead of becoming a report.
                run.Finish(Report(question, "creditsUnavailable") with
                {
                    Calls = budget.Calls,
                    InputTokens = budget.Input,
                    OutputTokens = budget.Output,
                    ReservedTokens = budget.Charged,
                    DurationMs = clock.Elapsed.TotalMilliseconds,
                });
                throw;
            }
            catch (Exception ex)
            {
                // Every other failure becomes a report instead of propagating: the deadline gives
                // "timedOut", a limit exception gives "budgetExhausted" and anything else gives
                // "failed". The message is passed through SecretRedactor before it is stored.
                report = Report(
                    question,
                    ex is OperationCanceledException
                        ? "timedOut"
                        : ex is SubInvestigationLimitException
                            ? "budgetExhausted"
                            : "failed") with
                {
                    Calls = budget.Calls,
                    InputTokens = budget.Input,
                    OutputTokens = budget.Output,
                    ReservedTokens = budget.Charged,
                    DurationMs = clock.Elapsed.TotalMilliseconds,
                    Reason = SecretRedactor.Redact(ex.Message, 1500),
                };
            }
            finally
            {
                // This runs on every path after a slot was acquired, so the ambient value is
                // restored and the slot is freed even when rethrowing.
                SubInvestigationLimits.Ambient.Value = prior;
                slots.Release();
            }

            // Rethrow paths already called Finish, so each question is finished exactly once.
            run.Finish(report);
            await Relay(report.Status == "completed"
                ? "done"
                : "blocked");
            return report;
        }).ToArray();
        // WhenAll keeps the order of the questions, so reports line up with the input.
        return await Task.WhenAll(tasks);
    }

    /// <summary>
    /// The reason string is used as both status and reason, with no content, empty collections and
    /// zero usage. Callers overlay the real usage with a "with" expression.
    /// </summary>
    internal static SubInvestigationReport Report(
        InvestigationSubQuestion q,
        string reason) =>
        new(
            q.Id,
            q.Question,
            reason,
            null,
            Array.Empty<InvestigationEvidence>(),
            Array.Empty<CodeContextSection>(),
            Array.Empty<string>(),
            0,
            0,
            0,
            0,
            0,
            reason);
}
