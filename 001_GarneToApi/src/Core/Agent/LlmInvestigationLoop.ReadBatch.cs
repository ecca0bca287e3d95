/*
 * Holds the records the investigation loop uses for tool outcomes, and runs single reads taken
 * from a batch of model-requested tool calls. PreparedReadBatch keeps the raw JSON calls, an
 * optional admission failure, and case-insensitive dictionaries for approvals and results.
 * CanPrepare checks that the calls can run together as a batch. ExecuteReadAsync sends one read
 * through ExecuteToolAsync and tags the outcome with the call's index.
 */
using System.Security.Cryptography;
using GarneTo.Api.Configuration;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Documents;
using GarneTo.Api.Core.Agent.Memory;
using System.Text.Json;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Planning;

namespace GarneTo.Api.Core.Agent;

public sealed partial class LlmInvestigationLoop : ILlmInvestigationLoop, IContextProvider, IInvestigationReadDispatcher
{
    private sealed record ToolExecutionObservation(bool Succeeded, string Observation, IReadOnlyList<string> Files, RuntimeToolFacts? Runtime = null, bool SuccessCriteriaMet = false)
    {
        public DocumentWriteResult? DocumentWritten { get; init; }

        public ProofStep? Proof { get; init; }
    }
    private sealed record RuntimeToolFacts(string? Command, string? WorkingDirectory, bool Ran, int? ExitCode, string CapturedOutput);
    private sealed record BudgetedObservation(int Index, string Content, int Tokens);
    private sealed record CachedToolOutput(string Observation, bool FromContext, string Path, string? FileHash = null);

    private sealed class PreparedReadBatch(IReadOnlyList<JsonElement> calls, InvestigationToolAttempt? admissionFailure)
    {
        public IReadOnlyList<JsonElement> Calls { get; } = calls;

        public InvestigationToolAttempt? AdmissionFailure { get; } = admissionFailure;

        public bool Started { get; set; }

        public Dictionary<string, ActionDecision> Approvals { get; } = new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, InvestigationReadResult> Results { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns false at the first call that is not an independent read, has no cache key, has a
        /// key the blockedKey callback rejects, or repeats a key already seen in this batch.
        /// read_file calls also fail on a blank path, a path that previouslyRead reports, or a path
        /// repeated in the batch. For example, read_file calls for "A.cs" and "a.cs" fail because
        /// the path set ignores case.
        /// </summary>
        public bool CanPrepare(Func<string, bool> blockedKey, Func<string, bool> previouslyRead)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var readPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (decision, index) in Calls.Select((decision, index) => (decision, index)))
            {
                var call = ReadCall(decision, index);
                if (!InvestigationReadBatchProtocol.IsIndependentRead(call.Tool))
                    return false;
                var key = BuildToolCacheKey(call.Tool, call.Arguments);
                if (key is null || blockedKey(key) || !keys.Add(key))
                    return false;
                if (call.Tool == "read_file")
                {
                    // A missing "path" becomes "", which the blank-path check below rejects.
                    var path = GetString(call.Arguments, "path", false) ?? "";
                    if (string.IsNullOrWhiteSpace(path) || previouslyRead(path) || !readPaths.Add(path))
                        return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// A missing "tool" gives an empty tool name, and missing "arguments" gives a default
    /// JsonElement.
    /// </summary>
    private static InvestigationReadCall ReadCall(JsonElement decision, int index)
        => new(index, GetString(decision, "tool", false) ?? "", decision.TryGetProperty("arguments", out var arguments) ? arguments : default);

    /// <summary>
    /// Runs one independent read of a batch through the loop's own read tools, with its own sections and files.
    /// </summary>
    public async Task<InvestigationReadResult> ExecuteReadAsync(
        InvestigationReadCall call,
        LlmInvestigationRequest request,
        string root,
        CancellationToken token)
    {
        // Each read gets its own sections and files, so its context stays separate from the other
        // reads in the batch.
        var sections = new List<CodeContextSection>();
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = await ExecuteToolAsync(request, root, call.Tool, call.Arguments, sections, files, approvalGranted: false, token);
        // The result carries the call's index rather than a list position.
        return new InvestigationReadResult(call.Index, result.Succeeded, result.Observation, result.Files, sections);
    }
}
