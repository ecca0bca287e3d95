/*
 * Turns one query_data result into a "dataBehaviour" proof step, comparing the returned rows with
 * the expected rows by a fingerprint that ignores column order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GarneTo.Api;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Tools.Data;
using GarneTo.Contracts.Security;

namespace GarneTo.Api.Core.Agent.Verification;

internal static class DataProbeProof
{
    internal static ProofStep Compare(
        string claim,
        string sql,
        DataProbeResult result,
        IReadOnlyList<IReadOnlyDictionary<string, string>>? expected,
        double elapsedMs)
    {
        // Checked in order: failure, then truncation, then a missing expectation; any of these
        // makes the verdict couldNotRun with that reason.
        string? unavailableReason = !result.Succeeded ? "queryFailed"
            : result.Truncated ? "queryResultTruncated"
            : expected == null ? "dataComparisonNotProvided"
            : null;
        // The exit code is synthesized: 0 for a successful query, 1 otherwise.
        var execution = new ProofExecution("query_data: " + SecretRedactor.Redact(sql, 4000), result.Succeeded ? 0 : 1, elapsedMs);
        return new ProofStep
        {
            Id = Guid.NewGuid().ToString("N"),
            Kind = "dataBehaviour",
            Claim = SecretRedactor.Redact(string.IsNullOrWhiteSpace(claim) ? sql : claim, 4000),
            Probe = new ProofProbe(null, execution.Command),
            Ran = result.Succeeded || result.QueryAttempted ? execution : null,
            Executions = !result.Succeeded && !result.QueryAttempted ? [] : [execution],
            Verdict = unavailableReason != null ? "couldNotRun" : Fingerprint(result.Rows) == Fingerprint(expected) ? "holds" : "refuted",
            Reason = unavailableReason,
            Observed = SecretRedactor.Redact(JsonSerializer.Serialize(new
            {
                actual = result.Rows,
                expected,
                result.Truncated,
                unavailable = result.Message
            }), 12_000)
        };
    }
    /// <summary>
    /// Sorts each row's columns by name before serializing, so {b:1,a:2} matches {a:2,b:1}; row
    /// order still matters.
    /// </summary>
    internal static string Fingerprint(IReadOnlyList<IReadOnlyDictionary<string, string>>? rows) =>
        JsonSerializer.Serialize(rows?.Select(row => row.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray()));
}
