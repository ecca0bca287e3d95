using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Interjection;

/// <summary>
/// Real coordinator. At a safe point it drains the newly arrived messages and
/// asks the model what each one meant. It then stops or steers the run, answers
/// the question by itself when the question does not need the project, or queues
/// the message for the run that comes next.
/// </summary>
public sealed class RunInterjectionCoordinator : IRunInterjectionCoordinator
{
    private readonly IAgentInterjectionQueue _queue;
    private readonly IInterjectionClassifier _classifier;
    private readonly ILLMProviderFactory _providerFactory;
    private readonly Microsoft.Extensions.Logging.ILogger<RunInterjectionCoordinator> _logger;
    private readonly IConversationTaskQueue? _tasks;

    public RunInterjectionCoordinator(
        IAgentInterjectionQueue queue,
        IInterjectionClassifier classifier,
        ILLMProviderFactory providerFactory,
        Microsoft.Extensions.Logging.ILogger<RunInterjectionCoordinator> logger,
        IConversationTaskQueue? tasks = null)
    {
        _queue = queue;
        _classifier = classifier;
        _providerFactory = providerFactory;
        _logger = logger;
        // Optional: existing callers and tests that predate the conversation
        // queue keep working, and simply get "noted" instead of "queued".
        _tasks = tasks;
    }

    public async Task<InterjectionHandlingResult> DrainAsync(
        string taskId,
        string currentObjective,
        bool useLocal,
        AgentProviderSelection? providerSelection,
        Func<AgentStreamEvent, Task>? onStream,
        CancellationToken cancellationToken,
        bool currentWorkIsSettled = false)
    {
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return InterjectionHandlingResult.Empty;
        }

        // Own the reader so a concurrent drain for the same task cannot read it
        // at the same time — see MessageReaderOwnership.
        using var _reader = await MessageReaderOwnership.AcquireAsync(_queue, taskId, cancellationToken).ConfigureAwait(false);

        // A model-unavailable failure means "this message was not understood",
        // and the reliable response is to understand it — never to silently run.
        // So a failed classification is retried once, and surfaces as a
        // "Message not applied" <see cref="AgentSystemStep"/>.

        // While continuations are being deferred, the held-back messages stay
        // held; otherwise they are handled now, ahead of the new ones.
        IReadOnlyList<ClassifiedInterjection> deferredNow = !CommandMessageAmbient.DefersContinuation
            ? _queue.DrainDeferred(taskId)
            : [];

        // Nothing pending and nothing released from deferral means nothing to classify, so the
        // drain returns before building any lists or touching the conversation queue.
        if (!_queue.HasPending(taskId) && deferredNow.Count == 0)
        {
            return InterjectionHandlingResult.Empty;
        }

        var notes = new List<string>();
        var steers = new List<string>();
        var answered = 0;
        // Deferred messages come first, in the order they were sent — they were
        // held back, and were in no sense later for being held.
        var all = deferredNow
            .Select(item => (item.Message, Preclassified: (InterjectionClassification?)item.Classification))
            .Concat(_queue.Drain(taskId).Select(item => (item, Preclassified: (InterjectionClassification?)null)));

        // The sequence is lazy: the pending messages are drained from the queue only when this
        // loop reaches them, after every deferred message has been handled.
        foreach (var (interjection, previousClassification) in all)
        {
            // A blank message is dropped without an acknowledgement or a step; it has already been
            // drained, so it is not seen again.
            if (string.IsNullOrWhiteSpace(interjection.Prompt))
            {
                continue;
            }

            // With no task queue wired in, every message is treated as having no conversation,
            // which routes NextTask and Reorder to the "noted" branch.
            var conversation = string.IsNullOrWhiteSpace(interjection.ConversationKey) || _tasks is null
                ? null
                : interjection.ConversationKey;
            var waiting = conversation is null
                ? Array.Empty<QueuedTask>()
                : _tasks.List(conversation);

            InterjectionClassification classification;
            try
            {
                // A deferred message keeps the classification it got before it was held, so it is
                // never classified twice, and it can never reach the unavailable path below.
                classification = previousClassification
                    ?? await ClassifyWithOneRetryAsync(interjection.Prompt, currentObjective, waiting, useLocal, providerSelection, taskId, onStream, cancellationToken).ConfigureAwait(false);
            }
            catch (IntentClassificationUnavailableException unavailableClassification)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "Interjection could not be classified after a retry; not applied. taskId={TaskId} reason={Reason}", taskId, unavailableClassification.Reason);
                await StepAsync(onStream, taskId, "messageNotApplied", interjection.Prompt, unavailableClassification.Reason, "failed").ConfigureAwait(false);
                continue;
            }

            // A message that was already classified (and acknowledged) before it
            // was deferred is not acknowledged a second time.
            var acknowledgement = (previousClassification is null ? classification.Acknowledgement : string.Empty) ?? string.Empty;
            // Only the acknowledgement events are suppressed for a deferred message; steps, queue
            // updates and inline answers still go to the caller's stream.
            var streamAcknowledgement = previousClassification is null ? onStream : null;
            var queuedKind = classification.Kind;

            // While continuations are deferred, a new task or a steer is held
            // back together with its classification and handled on a later drain.
            if (CommandMessageAmbient.DefersContinuation && _queue.SupportsDeferredContinuations &&
                queuedKind is InterjectionKind.NextTask or InterjectionKind.SteerNow)
            {
                // Held messages come back on a later drain only once continuations are no longer
                // deferred; a queue that does not support deferral falls through and handles them
                // now.
                _queue.Defer(taskId, new ClassifiedInterjection(interjection, classification));
                await EmitAsync(
                    onStream,
                    taskId,
                    queuedKind == InterjectionKind.SteerNow ? "interjection_steered" : "interjection_noted",
                    acknowledgement).ConfigureAwait(false);
                continue;
            }

            // The current work has already settled, so steering it or stopping it
            // for a new task would only disturb a finished result: the message is
            // queued to run first instead.
            if (currentWorkIsSettled && conversation is not null &&
                queuedKind is InterjectionKind.NextTask or InterjectionKind.SteerNow)
            {
                // Forcing "first" puts the message ahead of work that was already waiting, since
                // it would otherwise have interrupted the current run.
                classification = classification with { Placement = "first" };
                queuedKind = InterjectionKind.NextTask;
            }

            switch (queuedKind)
            {
                case InterjectionKind.Stop:
                    // The one interjection that pauses the whole run rather
                    // than being folded around: acknowledge it so the user
                    // sees it taking effect, then hand off to the caller.
                    await EmitAsync(streamAcknowledgement, taskId, "interjection_stopped", acknowledgement).ConfigureAwait(false);
                    _logger.LogInformation("Interjection = Stop at safe point; pausing run. taskId={TaskId}", taskId);
                    // Returning here leaves any messages not yet reached in the queue, because the
                    // lazy sequence stops draining; the notes and steers gathered so far still go
                    // back to the caller.
                    return new InterjectionHandlingResult
                    {
                        StopRequested = true,
                        StopAcknowledgement = classification.Acknowledgement,
                        Notes = notes.ToArray(),
                        SteerDirectives = steers.ToArray(),
                        AnsweredCount = answered
                    };

                case InterjectionKind.SteerNow:
                    steers.Add(interjection.Prompt);
                    await EmitAsync(streamAcknowledgement, taskId, "interjection_steered", acknowledgement).ConfigureAwait(false);
                    _logger.LogInformation("Interjection = SteerNow at safe point; merging into objective. taskId={TaskId}", taskId);
                    break;

                case InterjectionKind.AnswerNow:
                    var (answer, unavailable, needsWorkspace) = await ProduceAnswerAsync(interjection.Prompt, currentObjective, useLocal, providerSelection, cancellationToken).ConfigureAwait(false);
                    // The answer turned out to need the project, so it goes to the front of the
                    // conversation queue rather than being answered from the objective alone.
                    if (needsWorkspace && conversation is not null)
                    {
                        // It turned out to need the project's code after all,
                        // and it gets the whole thing rather than a degraded
                        // half-answer — so it runs first, to completion.
                        var deferred = _tasks!.Add(conversation, interjection.Prompt, "first");
                        await EmitAsync(streamAcknowledgement, taskId, "interjection_queued", acknowledgement).ConfigureAwait(false);
                        await EmitQueueAsync(onStream, taskId, _tasks.List(conversation)).ConfigureAwait(false);
                        _logger.LogInformation("Interjection = AnswerNow needing the workspace; queued first. taskId={TaskId} item={ItemId}", taskId, deferred.Id);
                    }
                    else if (needsWorkspace)
                    {
                        // No conversation to queue it against: there is nowhere
                        // to put real work, so it is kept as guidance for the run.
                        notes.Add(interjection.Prompt);
                        await EmitAsync(streamAcknowledgement, taskId, "interjection_noted", acknowledgement).ConfigureAwait(false);
                    }
                    else if (answer is null)
                    {
                        // Both a model failure and an empty reply reach here; the reason shown to
                        // the user is whatever ProduceAnswerAsync reported.
                        await StepAsync(onStream, taskId, "messageNotApplied", interjection.Prompt, unavailable, "failed").ConfigureAwait(false);
                    }
                    else
                    {
                        await EmitAsync(onStream, taskId, "interjection_answer", answer).ConfigureAwait(false);
                        answered++;
                        _logger.LogInformation("Interjection = AnswerNow at safe point; answered inline and continuing. taskId={TaskId}", taskId);
                    }
                    break;

                case InterjectionKind.NextTask when conversation is not null:
                    // A read-only request is queued as an independent read.
                    var item = classification.ReadOnlyAccess is { } noWrite
                        ? _tasks!.AddIndependentRead(conversation, interjection.Prompt, classification.Placement, noWrite)
                        : _tasks!.Add(conversation, interjection.Prompt, classification.Placement);
                    await EmitAsync(streamAcknowledgement, taskId, "interjection_queued", acknowledgement).ConfigureAwait(false);
                    await EmitQueueAsync(onStream, taskId, _tasks.List(conversation)).ConfigureAwait(false);
                    // A null placement is logged as "end", the position a plain Add is treated as
                    // using.
                    _logger.LogInformation("Interjection = NextTask; queued. taskId={TaskId} item={ItemId} placement={Placement}", taskId, item.Id, classification.Placement ?? "end");
                    break;

                case InterjectionKind.Reorder when conversation is not null:
                    // An empty target and a failed move are reported the same way, and the queue
                    // update event is sent only when the move succeeded.
                    if (string.IsNullOrWhiteSpace(classification.TargetId) ||
                        !_tasks!.Move(conversation, classification.TargetId, classification.Placement))
                    {
                        await StepAsync(onStream, taskId, "messageNotApplied", interjection.Prompt, classification.TargetId, "failed").ConfigureAwait(false);
                        break;
                    }
                    await EmitAsync(streamAcknowledgement, taskId, "interjection_reordered", acknowledgement).ConfigureAwait(false);
                    await EmitQueueAsync(onStream, taskId, _tasks.List(conversation)).ConfigureAwait(false);
                    _logger.LogInformation("Interjection = Reorder. taskId={TaskId} item={ItemId} placement={Placement}", taskId, classification.TargetId, classification.Placement ?? "end");
                    break;

                default:
                    notes.Add(interjection.Prompt);
                    await EmitAsync(streamAcknowledgement, taskId, "interjection_noted", acknowledgement).ConfigureAwait(false);
                    _logger.LogInformation("Interjection = {Kind} at safe point; noted and continuing. taskId={TaskId}", classification.Kind, taskId);
                    // NextTask/Reorder reach here only when there is no conversation
                    // queue to put them into; otherwise they are handled above.
                    break;
            }
        }

        return new InterjectionHandlingResult
        {
            StopRequested = false,
            Notes = notes.ToArray(),
            SteerDirectives = steers.ToArray(),
            AnsweredCount = answered
        };
    }

    /// <summary>
    /// Classifies a message, retrying once when the model cannot produce a
    /// usable answer. Retrying once is enough to turn the common case —
    /// a slow or busy local model that failed this once — from a visibly
    /// dropped message into an applied one.
    /// </summary>
    private async Task<InterjectionClassification> ClassifyWithOneRetryAsync(
        string prompt,
        string currentObjective,
        IReadOnlyList<QueuedTask> waiting,
        bool useLocal,
        AgentProviderSelection? providerSelection,
        string taskId,
        Func<AgentStreamEvent, Task>? onStream,
        CancellationToken cancellationToken)
    {
        try
        {
            // Only IntentClassificationUnavailableException triggers the retry; any other
            // exception from the classifier propagates to the drain's caller.
            return await _classifier.ClassifyAsync(prompt, currentObjective, waiting, useLocal, providerSelection, cancellationToken).ConfigureAwait(false);
        }
        catch (IntentClassificationUnavailableException firstFailure)
        {
            _logger.LogWarning(
                "Interjection classification failed; retrying once. taskId={TaskId} reason={Reason}",
                taskId,
                firstFailure.Reason);
            // The retry step is reported with the outcome "running" so the user sees a retry in
            // progress, not a failure.
            await StepAsync(onStream, taskId, "modelRetry", null, firstFailure.Reason, "running").ConfigureAwait(false);
            // A second failure is not caught here; DrainAsync reports it as "Message not applied"
            // and moves on to the next message.
            return await _classifier.ClassifyAsync(prompt, currentObjective, waiting, useLocal, providerSelection, cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task StepAsync(
        Func<AgentStreamEvent, Task>? onStream,
        string taskId,
        string kind,
        string? subject,
        string? detail,
        string outcome)
    {
        if (onStream is null)
        {
            return;
        }

        await onStream(new AgentStreamEvent
        {
            Type = "event",
            EventName = "system_step",
            TaskId = taskId,
            SystemStep = new AgentSystemStep
            {
                Id = $"{taskId}:{kind}:{Guid.NewGuid():N}",
                Kind = kind,
                Outcome = outcome,
                Subject = subject,
                Detail = detail
            }
        }).ConfigureAwait(false);
    }

    private static async Task EmitAsync(Func<AgentStreamEvent, Task>? onStream, string taskId, string eventName, string message)
    {
        if (onStream is null)
        {
            return;
        }

        await onStream(new AgentStreamEvent
        {
            Type = "event",
            EventName = eventName,
            TaskId = taskId,
            Message = message
        }).ConfigureAwait(false);
    }

    private static async Task EmitQueueAsync(Func<AgentStreamEvent, Task>? onStream, string taskId, IReadOnlyList<QueuedTask> queue)
    {
        if (onStream is null)
        {
            return;
        }

        // Every queue change sends the whole list from a fresh List call instead of a diff, so a
        // client can replace its copy each time.
        await onStream(new AgentStreamEvent
        {
            Type = "event",
            EventName = "queue_updated",
            TaskId = taskId,
            Message = string.Empty,
            TaskQueue = queue
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the coordinator to answer something itself because the user is
    /// waiting mid-task. This is single-shot and deliberately has no access to
    /// anything — it sees the objective and the question only — so it cannot run
    /// code or call a tool, and instructs the model to say when that is not
    /// enough rather than guessing.
    ///
    /// A response that is not JSON is taken as the answer itself; any failure
    /// degrades to "not answered" rather than failing the turn.
    /// </summary>
    /// <returns>
    /// The answer, or why it could not be given. When <c>NeedsWorkspace</c> comes
    /// back true the answer is null: it needed reading the project after all, and
    /// the caller queues it as its own task rather than showing a degraded answer.
    /// </returns>
    private async Task<(string? Answer, string? Unavailable, bool NeedsWorkspace)> ProduceAnswerAsync(
        string question,
        string currentObjective,
        bool useLocal,
        AgentProviderSelection? providerSelection,
        CancellationToken cancellationToken)
    {
        try
        {
            // The Fast profile is used both to choose the provider and in the request, so the
            // inline answer does not hold the run up for a slow model.
            var provider = _providerFactory.Create(
                LlmProviderSelectionResolver.Resolve(useLocal, LlmExecutionProfile.Fast, providerSelection));
            var response = await provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "interjection.answer.v1",
                ResponseFormat = LlmResponseFormat.JsonObject,
                Profile = LlmExecutionProfile.Fast,
                Messages = new List<PromptMessage>
                {
                    new()
                    {
                        Role = "system",
                        Content = "You are an autonomous coding agent, currently mid-task. " +
                                  "The user interrupted with a quick question. You can see only your current objective here - no files, code or command output. " +
                                  "Return ONLY JSON {\"answer\":\"...\",\"needsWorkspace\":<boolean>}. " +
                                  "If the question can be answered from what you are doing and why, answer it directly and briefly (a few sentences at most) with needsWorkspace=false. " +
                                  "If answering needs reading the project's code or files or running something, set needsWorkspace=true and leave answer empty: " +
                                  "it is then run as its own task next. Never promise to look at something later. Do not restate the task or apologise."
                    },
                    new()
                    {
                        Role = "user",
                        Content = $"You are working on: {currentObjective}\n\nThe user asks: {question}"
                    }
                }
            }, cancellationToken).ConfigureAwait(false);

            // Expect the answer in either shape — TextContent or a bare string
            // Payload — not just one of them.
            var text = !string.IsNullOrWhiteSpace(response.TextContent)
                ? response.TextContent
                : response.Payload.ValueKind == System.Text.Json.JsonValueKind.String
                    ? response.Payload.GetString()
                    : null;
            // A model may return its JSON as plain text instead of a JSON payload;
            // such text is parsed so it is not shown as prose.
            System.Text.Json.JsonElement? payload =
                response.Payload.ValueKind == System.Text.Json.JsonValueKind.Object
                    ? response.Payload
                    : null;
            // Text is parsed only when it starts with a brace; plain prose is never parsed and
            // stays the answer.
            if (payload is null && text?.TrimStart().StartsWith('{') == true)
            {
                try
                {
                    using var parsed = System.Text.Json.JsonDocument.Parse(text);
                    // The clone is required because the parsed document is disposed at the end of
                    // this block, which would otherwise leave the element unusable.
                    payload = parsed.RootElement.Clone();
                }
                catch (System.Text.Json.JsonException)
                {
                    // Genuinely not JSON after all — keep text as the answer.
                }
            }

            if (payload is { ValueKind: System.Text.Json.JsonValueKind.Object } json)
            {
                // Only a literal true counts; a missing flag, the string "true" or any other value
                // is read as false.
                var needsWorkspace = json.TryGetProperty("needsWorkspace", out var flag) && flag.ValueKind == System.Text.Json.JsonValueKind.True;
                // Once JSON is parsed, only its "answer" string is used, so a JSON reply without
                // one falls through to "no answer" rather than showing the raw JSON.
                text = json.TryGetProperty("answer", out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() : null;
                if (needsWorkspace)
                {
                    return (Answer: null, Unavailable: "the question needs the project's code", NeedsWorkspace: true);
                }
            }

            return string.IsNullOrWhiteSpace(text)
                ? (Answer: null, Unavailable: "the model returned no answer", NeedsWorkspace: false)
                : (Answer: text.Trim(), Unavailable: null, NeedsWorkspace: false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Inline answer generation failed; continuing the run.");
            return (Answer: null, Unavailable: ex.Message, NeedsWorkspace: false);
        }
    }
}
