/*
 * Attaches regression proof evidence to an investigation result for requests pre-classified as
 * model regressions. The evidence is produced by the behaviour proof service at most once per
 * request key and cached on the request together with that key. A proof step is streamed when
 * evidence is first produced. The result then gains a runtime section and observation, and its
 * final content is replaced with the evidence answer. Any verdict other than "holds" turns it into
 * a clarification request.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Verification;

public sealed class RegressionInvestigationProofService(IBehaviourProofService proofs)
    : IRegressionInvestigationProof
{
    /// <summary>
    /// Evidence counts as current only if the stored key matches one recomputed now, so changing
    /// the input, original input or workspace root forces a new probe.
    /// </summary>
    public static bool HasCurrentEvidence(AgentRequest request) =>
        request.RegressionEvidence is not null &&
        request.RegressionEvidenceRequestKey == RequestKey(request);

    /// <summary>
    /// The key is the uppercase hex SHA-256 of these three fields serialised as JSON; a null
    /// context serialises the root as null.
    /// </summary>
    internal static string RequestKey(AgentRequest request) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(
        JsonSerializer.Serialize(new { request.Input, request.OriginalInput,
            request.Context?.WorkspaceRoot }))));
    public async Task<LlmInvestigationResult> EnrichAsync(AgentRequest request,
        LlmInvestigationResult result, Func<AgentStreamEvent, Task>? stream,
        CancellationToken token)
    {
        if (request.PreClassifiedIntent?.ModelRegression != true || result.ProviderFailureTerminal ||
            result.PauseRequested)
            return result;
        if (!HasCurrentEvidence(request))
        {
            // Candidate paths are the result's files, its section paths and the request target,
            // with blanks dropped and duplicates removed ignoring case.
            var paths = result.Files.Concat(result.Sections.Select(item => item.Path))
                .Append(request.TargetPath).Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => path!)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var evidence = await proofs.ExerciseAsync(new BehaviourProbeInput("regression",
                request.Input, result.FinalContent, result.Sections.Select(item =>
                $"{item.Path}\n{item.Content}").ToArray()), request, paths,
                BehaviourProbeBudget.Current ?? new(), stream, token);
            request.RegressionEvidence = evidence.Proof;
            request.RegressionEvidenceAnswer = evidence.Answer;
            // The key is recorded after the evidence, so a later call with unchanged input reuses
            // this proof instead of exercising again.
            request.RegressionEvidenceRequestKey = RequestKey(request);
            if (stream is not null) await stream(new()
            {
                Type = "event", EventName = "system_step",
                TaskId = request.OwnerTaskId, SystemStep = new()
                {
                    Id = evidence.Proof.Id, Kind = "proof", Subject = evidence.Proof.Claim,
                    Outcome = evidence.Proof.Verdict, Detail = evidence.Proof.Reason,
                    Proof = evidence.Proof
                }
            });
        }
        // Set either by an earlier call that HasCurrentEvidence accepted or by the branch just
        // above.
        var proof = request.RegressionEvidence!;
        // Every verdict except "holds" counts as refuted here, not just "refuted".
        var refuted = proof.Verdict != "holds";
        return result with
        {
            Sections = [.. result.Sections, new CodeContextSection { Source = "runtime",
                Purpose = "regressionProof", Content = JsonSerializer.Serialize(proof) }],
            RuntimeObservations = [.. result.RuntimeObservations, new ExecutionObservation
                { Id = proof.Id, Tool = "regressionProof", Ran = proof.Executions.Count > 0,
                    Command = proof.Ran?.Command ?? "", ExitCode = proof.Ran?.ExitCode,
                    CapturedOutput = proof.Observed }],
            FinalContent = request.RegressionEvidenceAnswer ?? "",
            FinalKind = refuted ? "clarification_request" : result.FinalKind,
            ClarificationMessage = refuted ? request.RegressionEvidenceAnswer ?? proof.Reason
                : result.ClarificationMessage
        };
    }
}
