/*
 * Runs one CLI task against the worker from start to finish. It opens the workspace, delivers
 * pending background results, builds and starts a task request, then monitors repeatedly until a
 * pass returns no follow-up task. At the end it renders the completion, an optional git diff and
 * any background results once more. Static helpers read optional fields from the worker's JSON
 * leniently and return empty or null on wrong shapes. UsageAccumulator keeps call and token totals
 * and the latest metadata objects across every pass, and the spinner is told before each start or
 * end line.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using GarneTo.Contracts.Worker;
using PelvoRia.Configuration;
using PelvoRia.Interaction;
using PelvoRia.Rendering;
using PelvoRia.Worker;
namespace PelvoRia.App;
public sealed partial class TaskRunExecutor
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly WorkerClient client;
    private readonly IRunRenderer renderer;
    private readonly ApprovalCoordinator approvals;
    private readonly TimeSpan pollInterval;
    private readonly TextWriter output;
    private readonly ICliSystem system;
    private readonly Spinner spinner;
    private readonly TimeSpan? statusWait;
    /// <summary>
    /// Patches gathered during the run. FileChanges falls back to their diffs when the final result
    /// carries no diff of its own.
    /// </summary>
    private readonly List<CliPendingPatch> seenPatches = new();
    public TaskRunExecutor(WorkerClient client, IRunRenderer renderer, ApprovalCoordinator approvals, TimeSpan pollInterval, TextWriter output, ICliSystem system, Spinner spinner, TimeSpan? statusWait = null)
    {
        this.client = client;
        this.renderer = renderer;
        this.approvals = approvals;
        this.pollInterval = pollInterval;
        this.output = output;
        this.system = system;
        this.spinner = spinner;
        this.statusWait = statusWait;
    }
    /// <summary>
    /// The returned code is whatever ExitCode the last MonitorResult carries, so a chain of
    /// follow-up tasks reports only the final one.
    /// </summary>
    public async Task<int> ExecuteAsync(CliTaskRunOptions options, CancellationToken cancellationToken)
    {
        var workspace = await client.OpenWorkspaceAsync(options.WorkspaceRoot, cancellationToken);
        var backgroundResults = new BackgroundResultDelivery(client, renderer);
        // Background results are delivered once before the new task starts and again after it
        // ends. The second delivery uses the conversation id reported by the final task, if it has
        // one.
        await backgroundResults.DeliverAsync(options.ConversationId, options.WorkspaceRoot, cancellationToken);
        // Explicitly supplied model settings win, and the stored settings are loaded only when
        // none are given.
        var modelSettings = options.ModelSettings ?? await new ModelSettingsStore().LoadAsync(cancellationToken);
        // Each invocation gets a fresh idempotency key and client turn id, both in 32-character N
        // format. Provider selection is sent only for a non-blank provider name, carrying the
        // own-key flag and model with it.
        var request = new WorkerTaskCreateRequest(workspace.WorkspaceId, options.Prompt, options.Mode, options.ConversationId, IdempotencyKey: Guid.NewGuid().ToString("N"), ClientTurnId: Guid.NewGuid().ToString("N"), ClientTurnSummary: "multi-file execution", ProviderSelection: string.IsNullOrWhiteSpace(options.Provider) ? null : new WorkerProviderSelection(options.Provider, options.UseOwnKey, options.Model), InteractiveSurfaceExpected: options.ApprovalSurfaceExpected, ModelSettings: modelSettings);
        var task = await client.StartTaskAsync(request, cancellationToken);
        // The stopwatch starts only after the worker accepts the task, so the reported elapsed
        // time excludes workspace opening and the first background delivery.
        var started = Stopwatch.StartNew();
        var usage = new UsageAccumulator();
        spinner.BeforePrintedLine();
        renderer.RenderStart(new RunDescriptor(task.TaskId, options.WorkspaceRoot, options.Mode, options.Provider, options.Model, typeof(TaskRunExecutor).Assembly.GetName().Version?.ToString() ?? "unknown"));
        MonitorResult result;
        // Each pass may hand back a follow-up task. The same request is kept, but its conversation
        // id switches to the new task's whenever that is set. The loop stops at the first result
        // without a NextTask, and usage and elapsed time keep accumulating across passes.
        while (true)
        {
            result = await MonitorOneTaskAsync(task, request, options, started, usage, spinner, cancellationToken);
            if (result.NextTask is null) break;
            task = result.NextTask;
            request = request with { ConversationId = task.ConversationId ?? request.ConversationId };
        }
        spinner.BeforePrintedLine();
        // The completion describes only the last task in the chain, including its task id.
        renderer.RenderEnd(new RunCompletion(result.Status, result.ExitCode, result.Message, started.Elapsed, usage.Summary, result.ChangedFiles, task.TaskId, result.FileChanges, result.Outcome, result.Noticed, result.Findings, result.Options));
        // The diff is printed only after a zero exit code, when the options ask for it, and never
        // with the JSON renderer.
        if (result.ExitCode == 0 && options.ShowDiff && renderer is not JsonRenderer) await RenderDiffAsync(options.WorkspaceRoot, cancellationToken);
        await backgroundResults.DeliverAsync(task.ConversationId ?? request.ConversationId, options.WorkspaceRoot, cancellationToken);
        return result.ExitCode;
    }

    /// <summary>
    /// Runs git with -C and the workspace root. A failure to launch is printed as a message instead
    /// of failing the run, while cancellation still propagates. Output and a nonzero exit are
    /// handled separately, so any partial diff is printed before the error text.
    /// </summary>
    private async Task RenderDiffAsync(string workspaceRoot, CancellationToken cancellationToken)
    {
        CommandResult result;
        try { result = await system.RunCommandAsync("git", new[] { "-C", workspaceRoot, "diff" }, cancellationToken); }
        catch (Exception exception) when (exception is not OperationCanceledException) { await output.WriteLineAsync("Unable to read git diff: " + exception.Message); return; }
        if (!string.IsNullOrWhiteSpace(result.StandardOutput)) { await output.WriteLineAsync(); await output.WriteLineAsync(result.StandardOutput.TrimEnd()); }
        if (result.ExitCode != 0) await output.WriteLineAsync("Unable to read git diff: " + result.StandardError.Trim());
    }
    /// <summary>
    /// Uses its own ten-second timeout rather than the caller's token, so a cancel can still be
    /// sent after the caller's token has fired. Every exception is swallowed.
    /// </summary>
    private async Task CancelBestEffort(string taskId, string reason)
    { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)); try { await client.CancelAsync(taskId, reason, timeout.Token); } catch { } }
    /// <summary>
    /// These approval helpers emit events only when the renderer is the JSON renderer, and do
    /// nothing for any other.
    /// </summary>
    private void RenderApprovalRequest(CliActionRequest action) { if (renderer is JsonRenderer json) json.RenderApprovalRequest("action", action.ActionId, action.Tool, action.Targets); }
    /// <summary>
    /// A batch is reported under the first patch's approval id, so the list must not be empty.
    /// </summary>
    private void RenderApprovalRequest(IReadOnlyList<CliPendingPatch> patches) { if (renderer is JsonRenderer json) json.RenderApprovalRequest("change", patches[0].ApprovalId, null, patches.Select(patch => patch.TargetPath).ToArray(), patches.Select(patch => new CliJsonPatch(patch.TargetPath, patch.Diff)).ToArray()); }
    /// <summary>
    /// Every result other than Approved is reported as deny. The decider is "worker" only for
    /// AlreadyDecided and "user" otherwise.
    /// </summary>
    private void RenderApprovalDecision(string id, InteractionResult result) { if (renderer is JsonRenderer json) json.RenderApprovalDecision(id, result == InteractionResult.Approved ? "approve" : "deny", result == InteractionResult.AlreadyDecided ? "worker" : "user"); }
    /// <summary>
    /// Parses an action request leniently. A blank actionId or tool rejects it, parts without
    /// category or scope default to Other and Workspace, and non-string or blank targets are
    /// dropped. optionalPromotions is the one strict field: if present it must be an array of at
    /// most three objects, each with non-empty id, path and proofId, or the whole action is
    /// rejected.
    /// </summary>
    private static bool TryAction(JsonElement value, out CliActionRequest action)
    {
        action = null!; if (value.ValueKind != JsonValueKind.Object) return false;
        var actionId = String(value, "actionId"); var tool = String(value, "tool");
        if (string.IsNullOrWhiteSpace(actionId) || string.IsNullOrWhiteSpace(tool)) return false;
        var parts = value.TryGetProperty("parts", out var rawParts) && rawParts.ValueKind == JsonValueKind.Array
            ? rawParts.EnumerateArray().Select(part => new CliActionPart(String(part, "category") ?? "Other", String(part, "scope") ?? "Workspace")).ToArray()
            : Array.Empty<CliActionPart>();
        var targets = value.TryGetProperty("targets", out var rawTargets) && rawTargets.ValueKind == JsonValueKind.Array
            ? rawTargets.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).Where(t => !string.IsNullOrWhiteSpace(t)).ToArray()
            : Array.Empty<string>();
        // These flags are true only for a literal JSON true. probeScope records only that an
        // object was present, not its contents.
        var offer = value.TryGetProperty("offer", out var rawOffer) && rawOffer.ValueKind == JsonValueKind.True;
        var probeScope = value.TryGetProperty("probeScope", out var rawProbe) && rawProbe.ValueKind == JsonValueKind.Object;
        var preview = value.TryGetProperty("preview", out var rawPreview) && rawPreview.ValueKind == JsonValueKind.Object ? rawPreview : (JsonElement?)null;
        var promotions = new List<CliOptionalPromotion>();
        if (value.TryGetProperty("optionalPromotions", out var rawPromotions))
        {
            if (rawPromotions.ValueKind != JsonValueKind.Array || rawPromotions.GetArrayLength() > 3) return false;
            foreach (var item in rawPromotions.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object || String(item, "id") is not { Length: > 0 } id || String(item, "path") is not { Length: > 0 } path || String(item, "proofId") is not { Length: > 0 } proofId) return false;
                promotions.Add(new CliOptionalPromotion(id, path, proofId));
            }
        }
        // The preview command and diff are taken only when preview is an object, and
        // requiresExplicitApproval again needs a literal true.
        action = new(actionId, tool, parts, targets, String(value, "description"), offer, probeScope,
            preview is { ValueKind: JsonValueKind.Object } ? String(preview.Value, "command") : null,
            preview is { ValueKind: JsonValueKind.Object } ? String(preview.Value, "diff") : null,
            promotions, value.TryGetProperty("requiresExplicitApproval", out var requiresExplicitApproval) && requiresExplicitApproval.ValueKind == JsonValueKind.True);
        return true;
    }
    /// <summary>
    /// Prefers the diff in the final result. For example, a result with no diff field but two seen
    /// patches yields the changes parsed from each patch's diff, attributed to that patch's target
    /// path.
    /// </summary>
    private IReadOnlyList<FileChange> FileChanges(JsonElement? result)
    {
        var changes = FileChange.FromUnifiedDiff(result is { ValueKind: JsonValueKind.Object } value ? String(value, "diff") : null).ToArray();
        return changes.Length > 0 ? changes : seenPatches.SelectMany(patch => FileChange.FromUnifiedDiff(patch.Diff, patch.TargetPath)).ToArray();
    }
    /// <summary>
    /// Patches with a blank approval id are dropped. A missing target path becomes "unknown", and
    /// the diff may stay null.
    /// </summary>
    private static IReadOnlyList<CliPendingPatch> PendingPatches(JsonElement? result)
    {
        if (!result.HasValue || result.Value.ValueKind != JsonValueKind.Object || !result.Value.TryGetProperty("pendingApprovalPatches", out var patches) || patches.ValueKind != JsonValueKind.Array)
            return Array.Empty<CliPendingPatch>();
        return patches.EnumerateArray().Select(patch => new CliPendingPatch(String(patch, "approvalId") ?? string.Empty, String(patch, "targetPath") ?? "unknown", String(patch, "diff"))).Where(patch => !string.IsNullOrWhiteSpace(patch.ApprovalId)).ToArray();
    }
    /// <summary>
    /// Clone detaches each extracted element from its parent document so it stays usable after that
    /// document is gone. Options and Noticed also require a non-empty array, so an empty one yields
    /// null.
    /// </summary>
    private static JsonElement? Outcome(JsonElement? result) => result is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty("outcome", out var outcome) && outcome.ValueKind == JsonValueKind.Object ? outcome.Clone() : null;
    private static JsonElement? Options(JsonElement? result) => result is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty("clarificationOptions", out var options) && options.ValueKind == JsonValueKind.Array && options.GetArrayLength() > 0 ? options.Clone() : null;
    private static JsonElement? Findings(JsonElement? result) => result is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty("findings", out var findings) && findings.ValueKind == JsonValueKind.Object ? findings.Clone() : null;
    private static JsonElement? Noticed(JsonElement? result) => result is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty("noticed", out var noticed) && noticed.ValueKind == JsonValueKind.Array && noticed.GetArrayLength() > 0 ? noticed.Clone() : null;
    /// <summary>
    /// Message order is: the outcome's userVisibleMessage, then the result's userVisibleMessage,
    /// message and content, then the task error, then a generic status line. When an outcome object
    /// exists but lacks userVisibleMessage, the message is empty and no later fallback is tried.
    /// </summary>
    private static string ResultMessage(WorkerTaskResponse task)
    {
        if (Outcome(task.Result) is { } outcome) return String(outcome, "userVisibleMessage") ?? string.Empty;
        if (task.Result is { ValueKind: JsonValueKind.Object } value)
            return String(value, "userVisibleMessage") ?? String(value, "message") ?? String(value, "content") ?? task.Error ?? $"Task ended with status: {task.Status}.";
        return task.Error ?? $"Task ended with status: {task.Status}.";
    }
    /// <summary>
    /// changedFiles takes precedence even when it is not an array, and files is consulted only when
    /// changedFiles is absent. The default JsonElement has Undefined kind, which yields an empty
    /// list.
    /// </summary>
    private static IReadOnlyList<string> ChangedFiles(JsonElement? result)
    {
        if (result is not { ValueKind: JsonValueKind.Object } value) return Array.Empty<string>();
        var files = value.TryGetProperty("changedFiles", out var changed) ? changed : value.TryGetProperty("files", out var fallback) ? fallback : default;
        return files.ValueKind != JsonValueKind.Array ? Array.Empty<string>() : files.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).ToArray();
    }
    /// <summary>
    /// Paused counts as terminal and shares exit code 4 with cancelled. Any unrecognised status
    /// maps to exit code 1.
    /// </summary>
    private static bool IsTerminal(string status) => status is "completed" or "failed" or "cancelled" or "paused";
    private static int ExitCode(string status) => status switch { "completed" => 0, "failed" => 1, "cancelled" or "paused" => 4, _ => 1 };
    /// <summary>
    /// Returns null for a non-object parent, a missing property or a non-string value.
    /// </summary>
    private static string? String(JsonElement parent, string name) => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    private sealed record MonitorResult(string Status, int ExitCode, string Message, IReadOnlyList<string> ChangedFiles, WorkerTaskResponse? NextTask, IReadOnlyList<FileChange>? FileChanges = null, JsonElement? Outcome = null, JsonElement? Noticed = null, JsonElement? Findings = null, JsonElement? Options = null);
    /// <summary>
    /// Counts keep the largest value seen rather than a sum, so a running total reported on several
    /// events is not counted twice.
    /// </summary>
    internal sealed class UsageAccumulator
    {
        private int calls, input, output;
        private JsonElement? phases;
        private JsonElement? subInvestigations;
        private JsonElement? proofMetrics;
        public CliUsageSummary Summary => new(calls, input, output) { PhaseWallTime = phases, SubInvestigations = subInvestigations, ProofMetrics = proofMetrics };
        /// <summary>
        /// Event payloads use camelCase counter names. Both the top-level metadata and metadata
        /// nested under an object statusEvent are read.
        /// </summary>
        public void Observe(JsonElement payload)
        {
            if (payload.ValueKind != JsonValueKind.Object) return;
            if (payload.TryGetProperty("statusEvent", out var statusEvent) && statusEvent.ValueKind == JsonValueKind.Object && statusEvent.TryGetProperty("metadata", out var metadata)) ObserveMetadata(metadata, true);
            if (payload.TryGetProperty("metadata", out metadata)) ObserveMetadata(metadata, true);
        }
        /// <summary>
        /// The final result's metadata uses snake_case counter names such as llm_calls and
        /// prompt_tokens_used.
        /// </summary>
        public void ObserveResult(JsonElement? result)
        {
            if (result is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty("metadata", out var metadata)) ObserveMetadata(metadata, false);
        }
        /// <summary>
        /// Each of the three metadata blocks may arrive as an object or as a string holding a JSON
        /// object. The latest valid one replaces the earlier value, while a malformed string or a
        /// non-object root leaves the previous value in place.
        /// </summary>
        private void ObserveMetadata(JsonElement metadata, bool strings)
        {
            if (metadata.ValueKind == JsonValueKind.Object && metadata.TryGetProperty("proofMetrics", out var metrics))
            {
                if (metrics.ValueKind == JsonValueKind.Object) proofMetrics = metrics.Clone();
                else if (metrics.ValueKind == JsonValueKind.String) try { using var document = JsonDocument.Parse(metrics.GetString()!); if (document.RootElement.ValueKind == JsonValueKind.Object) proofMetrics = document.RootElement.Clone(); } catch (JsonException) { }
            }
            if (metadata.ValueKind == JsonValueKind.Object && metadata.TryGetProperty("subInvestigations", out var investigations))
            {
                if (investigations.ValueKind == JsonValueKind.Object) subInvestigations = investigations.Clone();
                else if (investigations.ValueKind == JsonValueKind.String) try { using var document = JsonDocument.Parse(investigations.GetString()!); if (document.RootElement.ValueKind == JsonValueKind.Object) subInvestigations = document.RootElement.Clone(); } catch (JsonException) { }
            }
            if (metadata.ValueKind == JsonValueKind.Object && metadata.TryGetProperty("phaseWallTime", out var phaseWallTime))
            {
                if (phaseWallTime.ValueKind == JsonValueKind.Object) phases = phaseWallTime.Clone();
                else if (phaseWallTime.ValueKind == JsonValueKind.String) try { using var document = JsonDocument.Parse(phaseWallTime.GetString()!); if (document.RootElement.ValueKind == JsonValueKind.Object) phases = document.RootElement.Clone(); } catch (JsonException) { }
            }
            // For example, events reporting promptTokens 120 and then 80 leave input at 120.
            calls = Math.Max(calls, Number(metadata, strings ? "llmCalls" : "llm_calls")); input = Math.Max(input, Number(metadata, strings ? "promptTokens" : "prompt_tokens_used")); output = Math.Max(output, Number(metadata, strings ? "completionTokens" : "completion_tokens_used"));
        }
        /// <summary>
        /// Accepts an Int32 JSON number or a string that parses as an integer. Anything else,
        /// including fractions and values outside Int32 range, counts as 0.
        /// </summary>
        private static int Number(JsonElement parent, string name) => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) ? value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out number) ? number : 0 : 0;
    }
}
