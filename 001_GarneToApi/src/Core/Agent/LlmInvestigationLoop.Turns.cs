using System.Text.Json;
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.RepositoryAwareness;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent;

public sealed partial class LlmInvestigationLoop : ILlmInvestigationLoop, IContextProvider, IInvestigationReadDispatcher
{
    private static readonly char[] WordSeparators =
        [' ', '\t', '\r', '\n', '.', ',', ';', ':', '!', '?', '"', '\'', '`', '(', ')', '[', ']', '{', '}', '<', '>', '/', '\\', '|', '=', '*', '-'];

    private static readonly Regex AnswerInChatObjectivePattern = new(
        @"\b(answer|reply|respond|explain|tell me|show me|list|summari[sz]e)\b[^.?!]{0,60}\b(in|on|into|via)\s+(the\s+|this\s+)?chat\b"
        + @"|\b(do not|don't|dont|without)\s+(chang|modif|edit|touch|writ|creat)\w*\s+(any\s+)?(file|code|document)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex CamelOrPascalSymbolPattern = new(
        @"\b[a-z]+[A-Z][A-Za-z0-9]*\b|\b[A-Z][a-z0-9]+[A-Z][A-Za-z0-9]*\b",
        RegexOptions.CultureInvariant);

    // Matched against lower-cased text: a clause that states the expected behaviour.
    private static readonly Regex SpecClausePattern = new(
        @"\b(should|must|expected|supposed to|instead of|rather than|so that)\b|\bwhen\b.+\bthen\b",
        RegexOptions.CultureInvariant);

    // Matched against lower-cased text: a complaint that names nothing to look at.
    private static readonly Regex BareBugReportPattern = new(
        @"^(please\s+)?(it|this|that|the app|the site|the page|something|everything)?\s*('s|is|isn't|is not|doesn't|does not|keeps)?\s*"
        + @"(broken|not working|work|working|wrong|crash(es|ing)?|fail(s|ing)?|buggy)?\s*"
        + @"((please\s+)?(fix|debug|solve|look at)\s+(it|this|that|the (bug|issue|problem|error)s?)|there('s| is) (a|an) (bug|issue|problem|error))?\s*(please)?[\s.!?]*$",
        RegexOptions.CultureInvariant);

    // Segments that appear in nearly every route and so point at no handler in particular.
    private static readonly HashSet<string> UbiquitousRouteSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "api", "apis", "rest", "www", "http", "https", "localhost", "index", "home", "public", "static", "assets"
    };

    private ToolExecutionObservation Fail(string toolName, string message)
        => new(false, BuildToolObservation(toolName, false, message), Array.Empty<string>());

    private static string Tail(string? text, int maxChars)
        => string.IsNullOrEmpty(text) ? string.Empty : text.Length <= maxChars ? text : text[^maxChars..];

    /// <summary>
    /// A pattern given with the wait wins; without one the wait uses the pattern stored when the
    /// command was started.
    /// </summary>
    private static string? ResolveReadyPattern(string? requested, string? stored)
        => string.IsNullOrWhiteSpace(requested) ? stored : requested;

    private static string FormatMatchEntry(string? path, int? line, string? text)
    {
        var location = line is null ? path ?? string.Empty : $"{path}:{line}";
        var snippet = text?.Trim();
        return string.IsNullOrEmpty(snippet) ? location : $"{location}  {TruncateObservation(snippet, SummarizedLineChars)}";
    }

    /// <summary>
    /// The user-facing text of a tool observation: its message, followed by the entries or command
    /// output it returned. Text that is not an observation object is shown as it is.
    /// </summary>
    private static string DescribeObservationForDisplay(string observation)
    {
        if (string.IsNullOrWhiteSpace(observation) || !observation.TrimStart().StartsWith('{'))
            return observation ?? string.Empty;
        try
        {
            using var document = JsonDocument.Parse(observation);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return observation;
            var message = GetOptionalString(root, "message") ?? string.Empty;
            if (!root.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Object)
                return message;
            var detail = DescribeStructuredOutputForDisplay(output) ?? DescribeCommandOutputForDisplay(output);
            if (string.IsNullOrWhiteSpace(detail))
                return message;
            detail = TruncateObservation(detail, MaxSummarizedStdoutChars);
            return string.IsNullOrWhiteSpace(message) ? detail : message + Environment.NewLine + detail;
        }
        catch (JsonException)
        {
            return observation;
        }
    }

    /// <summary>
    /// Drops a successful read of a file window that a later successful read of the same file and
    /// start line superseded; everything else keeps its place.
    /// </summary>
    private static IReadOnlyList<string> DropSupersededReads(IReadOnlyList<string> observations)
    {
        var keys = observations.Select(ReadWindowKey).ToArray();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<string>(observations.Count);
        for (var index = observations.Count - 1; index >= 0; index--)
        {
            if (keys[index] is { } key && !seen.Add(key))
                continue;
            kept.Add(observations[index]);
        }
        kept.Reverse();
        return kept;
    }

    private static string? ReadWindowKey(string observation)
    {
        if (string.IsNullOrWhiteSpace(observation) || observation[0] != '{')
            return null;
        try
        {
            using var document = JsonDocument.Parse(observation);
            var root = document.RootElement;
            if (GetOptionalString(root, "tool") is not { } tool
                || !string.Equals(tool, "read_file", StringComparison.OrdinalIgnoreCase)
                || !root.TryGetProperty("succeeded", out var succeeded) || succeeded.ValueKind != JsonValueKind.True
                || !root.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Object
                || GetOptionalString(output, "path") is not { Length: > 0 } path)
                return null;
            var start = output.TryGetProperty("startLine", out var line) && line.TryGetInt32(out var value) ? value : 1;
            return NormalizePath(path) + "#" + start;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static int EstimateObservationsTokens(IReadOnlyList<string> observations)
        => TokenEstimator.Estimate(observations);

    /// <summary>
    /// A hypothesis is known by its id; one without an id by its statement, ignoring case and spacing.
    /// </summary>
    private static string HypothesisIdentity(InvestigationHypothesis hypothesis)
        => !string.IsNullOrWhiteSpace(hypothesis.Id)
            ? "id:" + hypothesis.Id.Trim()
            : "statement:" + Regex.Replace(hypothesis.Statement.Trim().ToLowerInvariant(), @"\s+", " ");

    /// <summary>
    /// True when the hypothesis cites at least one file the run has actually read.
    /// </summary>
    private static bool HasReadEvidence(InvestigationHypothesis hypothesis, IReadOnlySet<string> readFilePaths)
        => hypothesis.EvidenceFiles.Any(file =>
            !string.IsNullOrWhiteSpace(file) && (readFilePaths.Contains(file) || readFilePaths.Contains(NormalizePath(file))));

    /// <summary>
    /// True when the hypothesis points at files that no supported hypothesis is about, so settling
    /// it could change where the answer lies.
    /// </summary>
    private static bool LooksElsewhere(InvestigationHypothesis hypothesis, IReadOnlyList<InvestigationHypothesis> hypotheses)
    {
        var own = hypothesis.EvidenceFiles.Select(NormalizePath).Where(file => file.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return own.Count > 0 && !hypotheses.Any(other =>
            !ReferenceEquals(other, hypothesis)
            && other.Status == InvestigationHypothesisStatus.Supported
            && other.EvidenceFiles.Any(file => own.Contains(NormalizePath(file))));
    }

    /// <summary>
    /// The agent request the action gate decides against: the investigation's session, owning task
    /// and experience mode, which selects the approval settings.
    /// </summary>
    private static AgentRequest ApprovalContext(LlmInvestigationRequest request) => new()
    {
        Input = request.Objective,
        SessionId = string.IsNullOrWhiteSpace(request.SessionId) ? null : request.SessionId,
        TaskType = request.TaskType,
        ExperienceMode = string.IsNullOrWhiteSpace(request.ExperienceMode) ? null : request.ExperienceMode,
        OwnerTaskId = string.IsNullOrWhiteSpace(request.OwnerTaskId) ? request.TaskId : request.OwnerTaskId,
    };

    /// <summary>
    /// The approval card names the real action: the command itself for shell tools, otherwise the
    /// tool with the arguments the model gave.
    /// </summary>
    private static string BuildApprovalDescription(string toolName, JsonElement arguments)
        => DescribeToolCall(toolName, arguments);

    /// <summary>
    /// Asks the model for its next decision. Args is the decision object, Raw its JSON text,
    /// ReasoningContent the understanding and rationale the provider reported with it, and
    /// StableDecisionIssue what is wrong with the decision's shape (empty when nothing is): a fault
    /// that asking again with the same prompt would not change.
    /// </summary>
    private async Task<(JsonElement Args, string Raw, string ReasoningContent, string StableDecisionIssue)> RequestNextDecisionAsync(
        ILLMProvider provider,
        LlmInvestigationRequest request,
        IReadOnlyList<string> observations,
        int callIndex,
        IReadOnlySet<string> visitedPaths,
        CancellationToken cancellationToken,
        int unproductiveCallCount,
        int retryCount,
        RepositoryInvestigationSnapshot? repositorySnapshot,
        InvestigationPlanState? areaPlan,
        InvestigationAreaCoverageSnapshot? areaCoverage,
        string? currentTargetArea,
        bool forceFinal,
        IReadOnlyList<string>? narrationSoFar,
        string? currentGoal,
        IReadOnlyList<PromptMessage>? reviewPrompt = null)
    {
        var (payload, _, understanding, rationale) = await CallModelAsync(
            request, observations, callIndex, visitedPaths, retryCount, repositorySnapshot!, areaPlan, areaCoverage,
            currentTargetArea, forceFinal, narrationSoFar!, currentGoal, unproductiveCallCount, provider, reviewPrompt,
            cancellationToken);
        var reasoning = string.Join(
            Environment.NewLine,
            new[] { understanding, rationale }.Where(part => !string.IsNullOrWhiteSpace(part)));
        return (payload, payload.GetRawText(), reasoning, DescribeDecisionIssue(payload));
    }

    private static string DescribeDecisionIssue(JsonElement decision)
    {
        var action = GetOptionalString(decision, "action") ?? string.Empty;
        if (!InvestigationProtocol.TryParseAction(action, out var parsed))
            return "Use a supported action value: tool_call, final or sub_questions.";
        if (parsed == InvestigationProtocol.DecisionAction.ToolCall
            && string.IsNullOrWhiteSpace(GetOptionalString(decision, "tool"))
            && !(decision.TryGetProperty("tool_calls", out var calls) && calls.ValueKind == JsonValueKind.Array && calls.GetArrayLength() > 0))
            return "Name the tool to call.";
        return string.Empty;
    }
}
