/*
 * Decides whether a behaviour probe's proof may be turned into a permanent regression test, and
 * runs that promotion when it may. PrepareAsync first checks that the request's workspace root,
 * prepared-content snapshot and launch digest all match the probe. It then picks an equivalent
 * declared test suite and asks the test-first gate for an offer. For the first offered candidate,
 * it requires the test to fail before the fix, has a judge confirm that failure, and checks that
 * the workspace has not changed. Finally it runs the test again, verifies the fix proof and
 * records the outcome through the gate.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.TestGeneration;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Verification;

public sealed class ProbeTestPromotionService(TestFirstGate gate, IActionGate actions,
    ILLMProviderFactory providers, IRedFailureJudge judge)
{
    /// <summary>
    /// The proof must have run. A "refuted" verdict always qualifies, but "holds" qualifies only
    /// for a regression proof or a probe where holding means the bug reproduces. For example, kind
    /// "feature" with verdict "holds" and HoldsMeansBugReproduces false gives false.
    /// </summary>
    public static bool Eligible(ProofStep proof, BehaviourProbePlan probe) => proof.HasExecution &&
        (proof.Verdict == "refuted" || ((proof.Kind == "regression" || probe.HoldsMeansBugReproduces)
            && proof.Verdict == "holds"));

    public async Task<ProbePromotionResult> PrepareAsync(AgentRequest request, ProofStep proof,
        BehaviourProbePlan probe, IReadOnlyList<ProbePromotionChange> changes, CancellationToken token,
        Func<AgentStreamEvent, Task>? stream = null)
    {
        // The caller's workspace root must be non-empty and resolve to the same full path as the
        // probe's root, so later disk checks and test runs use the same tree the probe saw.
        if (request.Context?.WorkspaceRoot is not { Length: > 0 } root || Path.GetFullPath(root) != Path.GetFullPath(probe.Workspace.Root))
            return new ProbePromotionResult(false, "promotionUnavailable");
        // Promotion needs a fully captured prepared-content snapshot: one that hit the capture
        // limit or carries a diagnostic is rejected.
        if (!request.PreloadedWorkspaceContent || request.WorkspaceSnapshot is null || request.WorkspaceSnapshot.Method != "prepared_content" || request.WorkspaceSnapshot.CaptureLimitReached || !string.IsNullOrWhiteSpace(request.WorkspaceSnapshot.Diagnostic))
            return new ProbePromotionResult(false, "preparedCurrentContentUnavailable");
        // Artifacts are sorted by SafePath with ordinal comparison before hashing, so the digest
        // does not depend on the order in which they arrived.
        var launchDigest = PromotionSnapshot.Hash(System.Text.Json.JsonSerializer.Serialize(request.InputArtifacts.Where(item => item.Role == "prepared_current_content")
            .OrderBy(item => item.SafePath, StringComparer.Ordinal), JsonContracts.Default));
        // When the probe has script content, it must hash to the same digest as the launch
        // artifacts; blank script content skips this check.
        if (!string.IsNullOrWhiteSpace(probe.Script.Content) && launchDigest != PromotionSnapshot.Hash(probe.Script.Content))
            return new ProbePromotionResult(false, "preparedCurrentContentUnavailable");
        if (probe.Workspace.Method != "prepared_content" || probe.IgnoredDescendants > 0)
            return new ProbePromotionResult(false, "workspaceSnapshotUnavailable");
        // This snapshot is taken before anything runs, and the repeat-proof check later compares
        // the workspace against it.
        var now = PromotionSnapshot.Capture(probe.Workspace);
        // Regression proofs use the regression suite and others use the main suite. A suite is
        // chosen only if the proof is eligible, there are no proposed changes, the suite is
        // equivalent to probe.TestSuite, and its home lies within the proof scope; otherwise suite
        // is null.
        var suite = Eligible(proof, probe) && !changes.Any() && (proof.Kind == "regression"
            ? probe.RegressionSuite : probe.TestSuite) is { } declared
            ? DeclaredTestSuiteRunner.AreEquivalent(probe.TestSuite, declared) && DeclaredTestSuiteRunner.WithinContainment(proof.Scope, declared.Home) ? declared : null : null;
        // Opt-in defaults to allowed: a missing "userOptIn" entry permits promotion, while any
        // value other than "on", such as "off", withholds it.
        var permitted = !request.Metadata.TryGetValue("userOptIn", out var value) || value == "on";
        var offer = gate.Offer(request.ReplayCommandKey, permitted, proof.Claim, proof.Scope,
            PromotionSnapshot.PatchHash(changes), suite?.Signature ?? "unavailable", suite is not null);
        // An offer without a usable suite is reported as declined even if the gate accepted it.
        if (!offer.Accepted || suite is null) return new ProbePromotionResult(false, null, offer with { State = RegressionTestPromotionState.Declined });
        // Every path through the loop body returns, so only the first candidate is tried; an empty
        // candidate list falls through to "promotionNotApplicable".
        foreach (var test in offer.Candidates)
        {
            // The test runs in an in-memory copy of the workspace with the candidate added and
            // CRLF normalised to LF; the real workspace is not written here.
            var copy = probe.Workspace with { Files = probe.Workspace.Files.SetItem(test.RelativePath, test.Content.Replace("\r\n", "\n")) };
            var result = await gate.TryRedFailAsync(test, token, async (candidate, ct) =>
            {
                // The candidate is refused before asking for approval if it is pre-existing, or
                // larger than 65536 UTF-8 bytes. It is also refused if its path is unsafe under
                // either root, if the file already exists on disk, or if its path matches a
                // proposed change target once slashes are normalised.
                if (candidate.PreExisting || System.Text.Encoding.UTF8.GetByteCount(candidate.Content) > 65536 ||
                    !PromotionSnapshot.SafeTarget(root, candidate.RelativePath, out var disk) || File.Exists(disk) ||
                    !PromotionSnapshot.SafeTarget(probe.Workspace.Root, candidate.RelativePath, out _) ||
                    changes.Any(change => change.TargetPath.Replace('\\', '/') == candidate.RelativePath.Replace('\\', '/')))
                    return false;
                // The approval preview shows the test file, plus the compile command when the
                // suite has one, and the focused run command. The payload hash ties the approval
                // to this proof id, candidate and suite.
                var approval = await actions.RequestAsync(new ActionRequest
                {
                    ActionId = Guid.NewGuid().ToString("N"), TaskId = request.OwnerTaskId, ConversationId = request.SessionId,
                    Tool = "run_probe", Parts = [new(ActionCategory.RunCommand, ActionScope.OutsideWorkspace)],
                    Targets = [Path.GetFullPath(root)], ProbeScope = new(Path.GetFullPath(root)),
                    Sensitive = true, Risk = ActionRisk.Medium, Description = candidate.Why,
                    Preview = new(candidate.RelativePath + "\n" + candidate.Content, (suite.CompileArguments is null ? "" : suite.Command + " " + suite.CompileArguments + "\n") +
                        suite.Command + " " + DeclaredTestSuiteRunner.FocusArguments(suite, candidate.RelativePath), null),
                    PayloadHash = PromotionSnapshot.Hash(System.Text.Json.JsonSerializer.Serialize(new { proof.Id, test = candidate, suite })),
                    Rationale = proof.Claim
                }, request, stream, ct);
                return approval.Approved;
            }, () =>
                new DeclaredTestSuiteRunner().RunTargetedRequiredCompile(copy, suite, test.RelativePath));
            // A red failure must be confirmed and exit non-zero; a passing run (exit 0) means the
            // test does not show the bug.
            if (result.State != "confirmed" || result.ExitCode == 0)
                return new ProbePromotionResult(false, "promotionFailed");
            var provider = providers.CreateForRole(request, ModelRoles.Verification);
            // The provider's Endpoint is read by reflection, including non-public properties; it
            // becomes null if there is no such property or it is not a string.
            var endpoint = provider.GetType().GetProperty("Endpoint", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(provider) as string;
            // The judge receives the scope source, read through the path gate under the request's
            // byte limit (empty when unreadable), and the test text, each split into segments.
            var sentCode = new[] { ("scope-source", proof.Scope, OpenPathGate.BeginForRun(Path.GetFullPath(root), token).ReadText(Path.GetFullPath(root), proof.Scope, OpenPathGate.LimitBytes(request)) ?? ""), ("test", test.RelativePath, test.Content) }.SelectMany(item =>
                JudgeSentCode.Segment(item.Item1, item.Item2, item.Item3)).ToArray();
            var verdict = await judge.JudgeAsync(new RedFailureJudgeInput(request.SessionId,
                request.OwnerTaskId, proof.Id, test.DistinguishingAssertion, proof.Claim,
                "distinct_procedure_and_outcome", result.Text, sentCode, provider is OpenAiCompatibleProvider ? "external_openai" : "local_ollama", provider.GetModel(),
                ActionHash.Compute(new ActionUseDescriptor(ActionCategory.RunCommand, [], endpoint,
                    request.RequestClass, request.Provenance, true, ActionDataFlow.ExternalProviderEgress)),
                launchDigest) { Provider = provider }, token);
            // Any disposition other than "valid_independent_red" stops promotion and reports the
            // judge's disposition.
            if (verdict.Disposition != "valid_independent_red") return new ProbePromotionResult(false, "promotionUnavailable", JudgeDisposition: verdict.Disposition);
            // With proposed changes, any snapshot entry that differs from the earlier capture, or
            // any change target already on disk under either root, counts as drift.
            if (changes.Count > 0 && (PromotionSnapshot.Capture(probe.Workspace).Any(entry => now.GetValueOrDefault(entry.Key) != entry.Value) ||
                changes.Any(c => File.Exists(Path.Combine(root, c.TargetPath)) ||
                File.Exists(Path.Combine(probe.Workspace.Root, c.TargetPath)))))
                return new ProbePromotionResult(false, "repeatProofFailed");
            var repeat = new DeclaredTestSuiteRunner().RunTargetedRequiredCompile(copy, suite, test.RelativePath);
            // request.Metadata["taskId"] is read with the indexer, so a missing key throws.
            // CoversCurrentCompleteSourceOperation is true only when the test content has no CRLF,
            // because only then do the raw and normalised hashes match.
            var fix = await new FixProofVerifier().VerifyAsync(proof, new FixProof { DistinguishingCheck = test.RelativePath,
                CausalityEvidence = "originalRefuted", RepeatedCheck = "repeated", BehaviourPreservationEvidence = "repeatPassed" },
                new FixProofInput(root, request.SessionId, request.Metadata["taskId"], request.Actor, request.ClientRequestId!,
                    request.Input, proof.Scope, proof.Claim, [.. changes.Select(change => (change.TargetPath, change.ProposedContent))],
                    new RedTestJudgement(test.DistinguishingAssertion, test.Why, UsedToFail: result.ExitCode != 0, FailsOnOriginalCode: true,
                        DerivedFromLaunchTarget: new ValueTuple<string, int, int, int>(
                            probe.CanonicalOperation.TargetMethodIdentity,
                            probe.CanonicalOperation.OperationDocumentIdentity,
                            probe.CanonicalOperation.OperationSpanIndex,
                            probe.CanonicalOperation.OperationSpanCount),
                        UsesSourceOnly: !DeclaredTestSuiteRunner.References(test.Content, "guess"),
                        DerivedFromLaunchSource: new ValueTuple<string, string>(
                            test.RelativePath, launchDigest),
                        CoversCurrentCompleteSourceOperation: PromotionSnapshot.Hash(test.Content.Replace("\r\n", "\n")) == PromotionSnapshot.Hash(test.Content)), judge), token, repeat, suite);
            // An inconclusive fix proof maps to "runnerUnavailable"; any other unproven result
            // maps to "promotionFailed".
            var status = fix.ProvenNow ? "promotionPassed" : fix.Confidence == "inconclusive" ? "runnerUnavailable" : "promotionFailed";
            var prepared = gate.MarkComplete(request.ReplayCommandKey, offer.Id, ActivityCertificate(proof, probe),
                test.RelativePath, PromotionSnapshot.Hash(test.Content), suite.Signature, PromotionSnapshot.PatchHash(changes), status,
                new RedFailureEvidence(suite.Signature, result.ExitCode, result.Text.Length, PromotionSnapshot.Hash(result.Text)));
            // Success requires the gate to report Finalized. The repeat summary has the form
            // "outputHash:exitCode:outputLength", and "graph_stale" is flagged only when a
            // certified operation exists and its sources are broken by the changes.
            return new ProbePromotionResult(prepared.State == RegressionTestPromotionState.Finalized,
                prepared.State == RegressionTestPromotionState.Finalized ? null : "promotionUnavailable", prepared, fix.State,
                BehaviourProofMerge.CertifiedOperation(proof, probe.CanonicalOperation) is not null && GraphScopeSafety.BrokenSources(proof, changes, launchDigest) ? "graph_stale" : null,
                $"{ActionHash.Hash(result.Text)}:{repeat.ExitCode}:{repeat.Text.Length}", verdict.Disposition);
        }
        return new ProbePromotionResult(false, "promotionNotApplicable");
    }
    /// <summary>
    /// "probeProvesBugExists" is used only for the "holds" cases that Eligible accepts; refuted
    /// proofs get an activity note keyed by the proof id.
    /// </summary>
    private static string ActivityCertificate(ProofStep proof, BehaviourProbePlan probe) =>
        (proof.Kind == "regression" || probe.HoldsMeansBugReproduces) && proof.Verdict == "holds"
            ? "probeProvesBugExists" : $"activityNoted:{proof.Id}";
}
