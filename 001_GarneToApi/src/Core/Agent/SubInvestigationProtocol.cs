/*
 * Validates a model decision that splits an investigation into one to three independent read-only
 * sub-questions, and meters the LLM calls those branches make against a per-run and a per-branch
 * budget. Parse turns the JSON decision into InvestigationSubQuestion records or throws
 * InvalidDataException with a fixed code. SubInvestigationRunBudget is shared across a run through
 * an AsyncLocal scope opened by Begin; it caps started branches at three in total, rejects reused
 * ids and holds a token pool. Each branch's SubInvestigationLimits reserves prompt plus completion
 * tokens from its own cap and from the run pool before a call, then settles against reported
 * usage. SubInvestigationProvider wraps a provider so every call goes Reserve, execute, Settle.
 */
using System.Text.Json;

namespace GarneTo.Api.Core.Agent;

public static class SubInvestigationProtocol
{
    /// <summary>
    /// Accepts whatever InvestigationReadBatchProtocol treats as an independent read, plus three
    /// lookup tools.
    /// </summary>
    public static bool IsReadTool(string tool) => InvestigationReadBatchProtocol.IsIndependentRead(tool)
        || tool is "get_file_summary" or "find_declaration" or "find_route_handler";

    // Exact closed grammar: a sub-branch is read-only understanding, never routing.
    public static IReadOnlyList<InvestigationSubQuestion> Parse(JsonElement decision)
    {
        // A decision that also carries "tool" or "tool_calls" is rejected, so sub-questions never
        // mix with tool routing.
        if (decision.ValueKind != JsonValueKind.Object
            || !decision.TryGetProperty("action", out var action)
            || action.ValueKind != JsonValueKind.String
            || action.GetString() != "sub_questions"
            || decision.TryGetProperty("tool", out _)
            || decision.TryGetProperty("tool_calls", out _)
            || !decision.TryGetProperty("subQuestions", out var raw)
            || raw.ValueKind != JsonValueKind.Array
            || raw.GetArrayLength() is < 1 or > 3)
        {
            throw new InvalidDataException("invalidSubQuestions");
        }

        var result = new List<InvestigationSubQuestion>();
        // Ordinal comparison, so "A" and "a" count as different ids.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in raw.EnumerateArray())
        {
            // An id must be 1–64 ASCII letters, digits, '-' or '_' and unique in the batch (e.g.
            // "a.b" fails on '.'); "independent" must be literal true, and "dependsOn", if
            // present, must be an empty array.
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("id", out var idValue)
                || idValue.ValueKind != JsonValueKind.String
                || idValue.GetString() is not { Length: > 0 and <= 64 } id
                || id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')
                || !ids.Add(id)
                || !item.TryGetProperty("question", out var questionValue)
                || questionValue.ValueKind != JsonValueKind.String
                || questionValue.GetString() is not { Length: > 0 and <= 2000 } question
                || !item.TryGetProperty("independent", out var independent)
                || independent.ValueKind != JsonValueKind.True
                || (item.TryGetProperty("dependsOn", out var deps)
                    && (deps.ValueKind != JsonValueKind.Array || deps.GetArrayLength() > 0)))
            {
                throw new InvalidDataException("subQuestionsRequireUniqueIndependentIdentities");
            }

            var paths = new List<string>();
            // "files" is optional and yields an empty list when absent; up to 8 entries of 1–1024
            // characters, kept in order without deduplication.
            if (item.TryGetProperty("files", out var files))
            {
                if (files.ValueKind != JsonValueKind.Array || files.GetArrayLength() > 8) throw new InvalidDataException("invalidSubQuestionPaths");
                foreach (var file in files.EnumerateArray())
                {
                    if (file.ValueKind != JsonValueKind.String || file.GetString() is not { Length: > 0 and <= 1024 } path)
                        throw new InvalidDataException("invalidSubQuestionPaths");
                    paths.Add(path);
                }
            }
            result.Add(new InvestigationSubQuestion(id, question, paths));
        }
        return result;
    }
}

public sealed class SubInvestigationRunBudget
{
    /// <summary>
    /// AsyncLocal lets the budget flow into async work started inside a Begin scope without being
    /// passed explicitly.
    /// </summary>
    private static readonly AsyncLocal<SubInvestigationRunBudget?> ambient = new();
    private readonly object sync = new();
    /// <summary>
    /// started counts branches over the whole run; charged is tokens reserved, adjusted by later
    /// settlements.
    /// </summary>
    private int tokenLimit, started, charged;
    private readonly List<SubInvestigationReport> reports = [];
    private readonly HashSet<string> questionIds = [];
    public SubInvestigationRunBudget(int tokenLimit = 72000)
    {
        this.tokenLimit = tokenLimit;
    }
    public static SubInvestigationRunBudget? Current => ambient.Value;
    public static IDisposable Begin(SubInvestigationRunBudget value)
    {
        var prior = ambient.Value;
        ambient.Value = value;
        // Disposing the returned scope restores the previous ambient budget, so nested scopes
        // should be disposed innermost first.
        return new GarneTo.Api.Core.Agent.Usage.RunPhaseTiming.Scope(() => ambient.Value = prior);
    }
    public bool TryStart(int count)
    {
        // The cap of three applies across calls: after starting 2, TryStart(2) fails but
        // TryStart(1) succeeds.
        lock (sync) { if (count is < 1 or > 3 || started + count > 3) return false; started += count; return true; }
    }
    internal bool TryStart(IReadOnlyList<InvestigationSubQuestion> questions)
    {
        lock (sync)
        {
            // All-or-nothing: a rejected batch records neither its ids nor its count. The nested
            // TryStart(int) re-enters the same lock, which Monitor allows.
            if (questions.Any(q => questionIds.Contains(q.Id))
                || questions.Select(q => q.Id).Distinct().Count() != questions.Count
                || !TryStart(questions.Count)) return false;
            foreach (var q in questions) questionIds.Add(q.Id);
            return true;
        }
    }
    internal bool Reserve(int tokens)
    {
        lock (sync)
        {
            // The limit is clamped to 0–240000; with 72000 and 70000 charged, a 3000-token
            // reservation fails.
            if (tokens < 0 || tokens > Math.Clamp(tokenLimit, 0, 240000) - charged) return false;
            charged += tokens;
            return true;
        }
    }
    internal void Settle(int reservation, int actual)
    {
        lock (sync)
            charged += Math.Max(0, actual) - reservation;
    }
    internal void Finish(SubInvestigationReport report) { lock (sync) reports.Add(report); }
    /// <summary>
    /// Any report whose Status is not exactly "completed" counts as failed.
    /// </summary>
    public SubInvestigationUsage Snapshot() { lock (sync) return new(started, reports.Count(r => r.Status == "completed"), reports.Count(r => r.Status != "completed"), reports.Sum(r => r.Calls), reports.Sum(r => r.InputTokens), reports.Sum(r => r.OutputTokens), charged, Math.Clamp(tokenLimit, 0, 240000)); }
}

public sealed class SubInvestigationLimits
{
    internal static readonly AsyncLocal<SubInvestigationLimits?> Ambient = new();
    private readonly object sync = new();
    private readonly SubInvestigationRunBudget run;
    private readonly int maxTokens, maxCalls, maxTools, maxCompletion;
    private int calls, charged, tools, input, output;
    public SubInvestigationLimits(
        SubInvestigationRunBudget run,
        int maxTokens = 24000,
        int maxCalls = 4,
        int maxTools = 6,
        int maxCompletion = 4096)
    {
        this.run = run;
        this.maxTokens = maxTokens;
        this.maxCalls = maxCalls;
        this.maxTools = maxTools;
        this.maxCompletion = maxCompletion;
    }
    public int Calls
    {
        get { lock (sync) return calls; }
    }
    public int Input
    {
        get { lock (sync) return input; }
    }
    public int Output
    {
        get { lock (sync) return output; }
    }
    public int Charged
    {
        get { lock (sync) return charged; }
    }
    /// <summary>
    /// The counter rises even on failure, so once over maxTools every later call also returns
    /// false.
    /// </summary>
    internal bool TryTool() { lock (sync) return ++tools <= maxTools; }
    internal (int Reserved, int Completion) Reserve(GarneTo.Api.Infrastructure.LLM.Models.LlmExecutionRequest request)
    {
        lock (sync)
        {
            var promptTokens = InvestigationDispatchPlanner.EstimatePromptTokens(request.Messages);
            // Completion is the smallest of the requested value (or the default), maxCompletion
            // and what remains of maxTokens after the prompt; with 24000, 20000 charged and a
            // 3000-token prompt, only 1000 remain.
            var completion = Math.Min(Math.Min(request.MaxCompletionTokens ?? maxCompletion, maxCompletion), maxTokens - charged - promptTokens);
            // Below 256 completion tokens the call is refused; the run pool is touched only after
            // the branch checks pass, and nothing is counted if it refuses.
            if (calls >= maxCalls || completion < 256 || !run.Reserve(promptTokens + completion)) throw new SubInvestigationLimitException();
            calls++;
            charged += promptTokens + completion;
            return (promptTokens + completion, completion);
        }
    }
    internal void Settle(int reserved, GarneTo.Api.Infrastructure.LLM.Models.LlmProviderResponse response)
    {
        // TotalTokens wins when positive; if no usage is reported, the full reservation stays
        // charged in both branch and run.
        var used = response.TotalTokens > 0 ? response.TotalTokens : response.PromptTokens + response.CompletionTokens;
        if (used <= 0) return;
        lock (sync)
        {
            charged += used - reserved;
            input += Math.Max(0, response.PromptTokens);
            output += Math.Max(0, response.CompletionTokens);
        }
        // Called outside the branch lock, so the two locks are never held together here.
        run.Settle(reserved, used);
    }
}
public sealed class SubInvestigationLimitException : Exception { public SubInvestigationLimitException() : base("subInvestigationBudgetExhausted") { } }
internal sealed class SubInvestigationProvider(GarneTo.Api.Infrastructure.LLM.ILLMProvider inner, SubInvestigationLimits budget) : GarneTo.Api.Infrastructure.LLM.ILLMProvider
{
    public async Task<GarneTo.Api.Infrastructure.LLM.Models.LlmProviderResponse> ExecuteAsync(
        GarneTo.Api.Infrastructure.LLM.Models.LlmExecutionRequest request,
        CancellationToken cancellationToken = default)
    {
        var reservation = budget.Reserve(request);
        // The call is capped at the reserved completion size; if inner throws, Settle is skipped
        // and the reservation stays charged.
        var response = await inner.ExecuteAsync(request.WithOverrides(request.Model, reservation.Completion, request.Temperature, request.ThinkingLevel, null), cancellationToken);
        budget.Settle(reservation.Reserved, response);
        return response;
    }
    /// <summary>
    /// Streaming always throws, since usage could not be settled per call.
    /// </summary>
    public IAsyncEnumerable<GarneTo.Api.Infrastructure.LLM.Models.LlmStreamChunk> ExecuteStreamAsync(
        GarneTo.Api.Infrastructure.LLM.Models.LlmExecutionRequest request,
        CancellationToken cancellationToken = default) => throw new NotSupportedException("subInvestigationRequiresStructuredResponse");
}
/// <summary>
/// ChargedTokens and TokenLimit describe the run pool, not any one branch.
/// </summary>
public sealed record SubInvestigationUsage(int Started, int Completed, int Failed, int Calls, int InputTokens, int OutputTokens, int ChargedTokens, int TokenLimit);
