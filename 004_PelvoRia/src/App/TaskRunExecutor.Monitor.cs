using System.Diagnostics;
using GarneTo.Contracts.Worker;
using PelvoRia.Interaction;
using PelvoRia.Rendering;
using PelvoRia.Worker;

namespace PelvoRia.App;

public sealed partial class TaskRunExecutor
{
    // Events render from the stream while the task is polled; a prompt holds this gate so no
    // event is written into the middle of it.
    private readonly SemaphoreSlim renderGate = new(1, 1);

    /// <summary>
    /// Follows one task: its events are rendered as they stream, and its state is polled to answer
    /// approvals and clarifications, to stop at the --timeout, and to end on a terminal status.
    /// Ctrl+C cancels the task in the worker before the cancellation goes on.
    /// </summary>
    private async Task<MonitorResult> MonitorOneTaskAsync(WorkerTaskResponse task, WorkerTaskCreateRequest request, CliTaskRunOptions options, Stopwatch started, UsageAccumulator usage, Spinner spinner, CancellationToken cancellationToken)
    {
        using var streaming = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var events = PumpEventsAsync(task.TaskId, usage, spinner, streaming.Token);
        var decided = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            while (true)
            {
                var current = await client.GetTaskAsync(task.TaskId, cancellationToken);
                usage.ObserveResult(current.Result);
                if (IsTerminal(current.Status))
                {
                    await DrainAsync(events);
                    return Finished(current, current.Status, ExitCode(current.Status), ResultMessage(current));
                }
                if (current.Status == "clarification_required")
                {
                    var question = ResultMessage(current);
                    ClarificationResult answer;
                    await renderGate.WaitAsync(cancellationToken);
                    try
                    {
                        spinner.BeforePrintedLine();
                        answer = await approvals.HandleClarificationAsync(current, request, question, cancellationToken);
                    }
                    finally { renderGate.Release(); }
                    return answer.NextTask is not null
                        ? new MonitorResult(current.Status, 0, question, ChangedFiles(current.Result), answer.NextTask)
                        : Finished(current, current.Status, answer.ExitCode, question);
                }
                if (current.Status == "awaiting_approval") await SettleApprovalsAsync(current, decided, spinner, cancellationToken);
                if (options.Timeout > TimeSpan.Zero && started.Elapsed >= options.Timeout)
                {
                    await CancelBestEffort(task.TaskId, "CLI timeout");
                    return Finished(current, "timeout", ExitCode("timeout"), $"Timed out after {options.Timeout.TotalSeconds:0.#} seconds; the task was cancelled.");
                }
                spinner.Update(string.IsNullOrWhiteSpace(current.Phase) ? current.Status : current.Phase);
                await Task.Delay(pollInterval, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            spinner.BeforePrintedLine();
            await CancelBestEffort(task.TaskId, "Cancelled from the CLI");
            throw;
        }
        finally
        {
            streaming.Cancel();
            await events;
        }
    }

    private MonitorResult Finished(WorkerTaskResponse current, string status, int exitCode, string message)
        => new(status, exitCode, message, ChangedFiles(current.Result), null, FileChanges(current.Result), Outcome(current.Result), Noticed(current.Result), Findings(current.Result), Options(current.Result));

    /// <summary>
    /// Each pending action, and each held batch of changes, is put to the policy or the user once.
    /// </summary>
    private async Task SettleApprovalsAsync(WorkerTaskResponse current, HashSet<string> decided, Spinner spinner, CancellationToken cancellationToken)
    {
        await renderGate.WaitAsync(cancellationToken);
        try
        {
            spinner.BeforePrintedLine();
            if (current.PendingAction is { } pending && TryAction(pending, out var action) && decided.Add("action:" + action.ActionId))
            {
                RenderApprovalRequest(action);
                RenderApprovalDecision(action.ActionId, await approvals.HandleActionAsync(current.TaskId, action, cancellationToken));
            }
            foreach (var batch in PendingPatches(current.Result).GroupBy(patch => patch.ApprovalId))
            {
                if (!decided.Add("change:" + batch.Key)) continue;
                var patches = batch.ToArray();
                seenPatches.AddRange(patches);
                RenderApprovalRequest(patches);
                RenderApprovalDecision(batch.Key, await approvals.HandleChangesAsync(current.TaskId, patches, cancellationToken));
            }
        }
        finally { renderGate.Release(); }
    }

    private async Task PumpEventsAsync(string taskId, UsageAccumulator usage, Spinner spinner, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var item in client.StreamEventsAsync(taskId, cancellationToken))
            {
                usage.Observe(item.Payload);
                await renderGate.WaitAsync(cancellationToken);
                try
                {
                    spinner.BeforePrintedLine();
                    renderer.RenderEvent(item);
                }
                finally { renderGate.Release(); }
            }
        }
        // The stream is a view of the task; when it ends or fails, polling still reports how the
        // task ends.
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception) when (exception is WorkerRequestException or WorkerUnavailableException or IOException or System.Text.Json.JsonException) { }
    }

    /// <summary>
    /// Once the task has ended, the stream gets a moment (statusWait, 2 s unless set) to deliver
    /// its last events.
    /// </summary>
    private async Task DrainAsync(Task events)
        => await Task.WhenAny(events, Task.Delay(statusWait ?? TimeSpan.FromSeconds(2)));
}
