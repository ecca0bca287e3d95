/*
 * Decides whether a final handoff has valid data evidence. A decision flagging
 * data_evidence.required, or any "dataBehaviour" proof, turns Required on, and nothing turns it
 * off again. Proofs are kept by id. ValidateFinal then checks the final decision's data_evidence
 * against them. Proofs must be observed before ValidateFinal is called, because citations resolve
 * only against ids already stored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>Tracks host evidence so prose and measurements cannot authorize data work.</summary>
internal sealed class DataEvidenceCompletionGate
{
    /// <summary>
    /// Ordinal keys; a proof arriving with an existing id replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, ProofStep> proofs = new(StringComparer.Ordinal);
    internal bool Required { get; private set; }
    internal bool Verified { get; private set; }
    internal bool HasSettledComparison => proofs.Values.Any(IsSettled);

    internal void ObserveDecision(JsonElement decision)
    {
        if (decision.TryGetProperty("data_evidence", out var evidence)
            && evidence.ValueKind == JsonValueKind.Object
            && evidence.TryGetProperty("required", out var required)
            && required.ValueKind == JsonValueKind.True)
        {
            Required = true;
        }
    }

    internal void ObserveProof(ProofStep proof)
    {
        if (proof.Kind != "dataBehaviour") return;
        Required = true;
        proofs[proof.Id] = proof;
    }

    /// <summary>
    /// A proof is settled only when its query ran with exit code 0 and reached holds or refuted. A
    /// couldNotRun proof, including one with truncated rows, never counts.
    /// </summary>
    private static bool IsSettled(ProofStep proof) =>
        proof.Ran?.ExitCode == 0 && proof.Verdict is "holds" or "refuted";

    internal string? ValidateFinal(JsonElement decision, string kind)
    {
        // Reset first so an earlier true does not survive a failing or skipped check.
        Verified = false;
        if (!Required) return null;
        if (!decision.TryGetProperty("data_evidence", out var evidence)
            || evidence.ValueKind != JsonValueKind.Object)
        {
            return "Data-dependent handoff requires data_evidence with host proofIds or explicit insufficientEvidence.";
        }

        if (evidence.TryGetProperty("status", out var status)
            && status.ValueKind == JsonValueKind.String
            && status.GetString() == "insufficientEvidence")
        {
            // insufficientEvidence is accepted only in a clarification_request with a non-blank
            // reason.
            return kind == "clarification_request"
                && evidence.TryGetProperty("reason", out var reason)
                && reason.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(reason.GetString())
                ? null
                : "Insufficient data evidence requires a reason and clarification_request; no implementation is authorized.";
        }

        // A missing status reaches here as an Undefined element and fails. Otherwise every cited
        // id must be a string naming a stored, settled proof, and an empty list fails.
        if (status.ValueKind != JsonValueKind.String
            || status.GetString() != "verified"
            || !evidence.TryGetProperty("proofIds", out var ids)
            || ids.ValueKind != JsonValueKind.Array
            || ids.GetArrayLength() == 0
            || !ids.EnumerateArray().All(id =>
                id.ValueKind == JsonValueKind.String
                && proofs.TryGetValue(id.GetString()!, out var proof)
                && IsSettled(proof)))
        {
            return "Data verification must cite existing successful, untruncated host comparison proofs; measurements alone are insufficient.";
        }

        Verified = true;
        return null;
    }
}
