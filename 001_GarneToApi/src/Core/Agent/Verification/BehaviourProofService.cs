/*
 * Runs one behaviour proof end to end, reporting failures inside the proof as couldNotRun steps,
 * while credit exhaustion and requested cancellation propagate. ExerciseAsync gathers bounded
 * source excerpts through ReadEvidence and discovers declared runtimes. It then either hands
 * browser or CLI scenarios to the scenario service or has the author write a probe, which
 * ExecuteAsync routes by kind to the equivalence, endpoint, history-bisect or isolated runner. An
 * optional reviewer can reject a probe whose inputs cannot separate outcomes, allowing one
 * re-authored attempt. Afterwards the author explains the step, and a surviving plan is retained
 * for promotion and returned as ExecutedProbe only for a holds or refuted verdict.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Git;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Usage;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Contracts.Security;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// Orchestrates one behaviour proof: bounded source evidence, an authored probe when a runtime
/// is declared, its execution, and an explained conclusion.
/// </summary>
public sealed class BehaviourProofService : IBehaviourProofService
{
    private readonly IBehaviourProbeAuthor author;
    private readonly IBehaviourProbeRuntimeCatalog runtimes;
    private readonly BehaviourProbeRunner runner;
    private readonly IConfiguration configuration;
    private readonly ILogger<BehaviourProofService> logger;
    /// <summary>
    /// Null when not supplied; endpointBehaviour and appSmoke probes then end as
    /// endpointRunnerUnavailable.
    /// </summary>
    private readonly EndpointProofRunner? endpointRunner;
    /// <summary>
    /// Null means no plan is retained for promotion.
    /// </summary>
    private readonly ProbePromotionSources? promotionSources;
    /// <summary>
    /// Null makes browserScenario and cliScenario inputs end as scenarioServiceUnavailable.
    /// </summary>
    private readonly AppScenarioProofService? scenarios;
    /// <summary>
    /// Null skips the distinguishing-input review, so any executed verdict stands as measured.
    /// </summary>
    private readonly IProbeInputReviewer? inputReviewer;

    public BehaviourProofService(IBehaviourProbeAuthor author, IBehaviourProbeRuntimeCatalog runtimes,
        BehaviourProbeRunner runner, IConfiguration configuration,
        ILogger<BehaviourProofService> logger, EndpointProofRunner? endpointRunner = null,
        ProbePromotionSources? promotionSources = null, AppScenarioProofService? scenarios = null,
        IProbeInputReviewer? inputReviewer = null)
    {
        this.author = author;
        this.runtimes = runtimes;
        this.runner = runner;
        this.configuration = configuration;
        this.logger = logger;
        this.endpointRunner = endpointRunner;
        this.promotionSources = promotionSources;
        this.scenarios = scenarios;
        this.inputReviewer = inputReviewer;
    }

    public async Task<BehaviourProofResult> ExerciseAsync(
        BehaviourProbeInput input, AgentRequest request, IReadOnlyList<string> sourcePaths,
        BehaviourProbeBudget budget, Func<AgentStreamEvent, Task> onStream, CancellationToken token)
    {
        // The using declaration disposes the timing when the method returns or throws, so it
        // covers the explanation phase as well.
        using var proofTiming = RunPhaseTiming.Measure(RunPhase.Proof);
        // Per-run proof cap passed to the budget and runners, default 3, clamped to 0–10: a
        // configured 25 becomes 10 and -1 becomes 0.
        var maximum = Math.Clamp(configuration.GetValue<int>("Harness:MaxProofsPerRun", 3), 0, 10);
        // Builds a fresh couldNotRun step with a new id; it reads the input variable when called,
        // so later calls see the reassigned input.
        Task<ProofStep> Step(string reason, string observed = "") => Task.FromResult(new ProofStep
        {
            Id = Guid.NewGuid().ToString("N"), Kind = input.Kind, Claim = input.Objective,
            Verdict = "couldNotRun", Reason = reason, Observed = observed
        });
        // The budget is consulted before any file or model work; if it refuses, nothing is read
        // and no conclusion is produced.
        if (!budget.TryAuthor(maximum)) return new BehaviourProofResult(await Step("probeBudgetExhausted"), null);
        var step = await Step("probeAuthorUnavailable");
        BehaviourProbePlan? plan = null;
        try
        {
            var root = request.Context?.WorkspaceRoot;
            // Without an existing workspace root nothing can be read or run, so the proof returns
            // here and skips the explanation phase.
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                return new BehaviourProofResult(await Step("workspaceUnavailable"), null);

            // Runtimes are discovered from the declared build files, not guessed from names.
            var probeFiles = ScaffoldBuildPlanner.ResolveBuildFileSet(root, sourcePaths);
            var candidates = runtimes.Discover(root, probeFiles);
            // No declared runtime means no probe can execute; this early return also skips the
            // explanation phase.
            if (candidates.Count == 0) return new BehaviourProofResult(await Step("runtimeNotDeclared"), null);

            // Source excerpts join the evidence, capped together with what the input already carries.
            var evidence = ReadEvidence(root, sourcePaths.Concat(probeFiles))
                .Take(Math.Max(0, 16 - input.Evidence.Count)).ToArray();
            // Evidence is capped at 16 items. Because ReadEvidence is lazy, Take reads only as
            // many files as there are free slots: with 10 items already present at most 6 excerpts
            // are read, and with 16 none are. SourceEvidence lists only the newly read excerpts.
            input = input with
            {
                Evidence = input.Evidence.Concat(evidence.Select(item => item.Text)).Take(16).ToArray(),
                SourceEvidence = evidence.Select(item => item.Reference).ToArray()
            };
            // For a regression, historical changes are also evidence.
            if (input.Kind == "regression")
            {
                // Last 25 commits as hash, ISO committer date and subject, within 10 seconds; the
                // output is appended after the 16-item cap, so regression evidence can hold 17
                // items.
                var log = await HarnessGitProcess.RunAsync(root!,
                    new[] { "log", "-25", "--format=%H %cI %s" }, TimeSpan.FromSeconds(10), token);
                input = input with { Evidence = input.Evidence.Append(
                    "ACTUAL LOCAL GIT HISTORY\n" + log.Stdout).ToArray() };
            }

            if (input.Kind == "refactorEquivalence")
            {
                if (input.Baseline is { } baseline)
                {
                    // Baseline excerpts come from the before-version root under ReadEvidence's own
                    // limits and are not held to the 16-item cap. Each reference id hashes its
                    // excerpt, relative path included, so a file unchanged between roots yields
                    // the same id and DistinctBy keeps one reference.
                    var baselineEvidence = ReadEvidence(baseline.Root, sourcePaths.Concat(baseline.SourceFiles)).ToArray();
                    input = input with
                    {
                        Evidence = input.Evidence
                            .Concat(baselineEvidence.Select(item => "BEFORE VERSION\n" + item.Text))
                            .ToArray(),
                        SourceEvidence = input.SourceEvidence.Concat(baselineEvidence.Select(item => item.Reference))
                            .DistinctBy(item => item.Id).ToArray()
                    };
                }
            }

            if (input.Kind is "browserScenario" or "cliScenario")
            {
                if (scenarios is null)
                    step = await Step("scenarioServiceUnavailable");
                else
                {
                    // Scenario kinds bypass the probe author; the scenario service gets the same
                    // cap and a timeout from Harness:ProbeTimeoutSeconds, default 60, clamped to
                    // 1–300, so 0 becomes 1 second and 900 becomes 300.
                    var scenario = await scenarios.ExerciseAsync(input, request, budget, onStream, token,
                        maximum, TimeSpan.FromSeconds(Math.Clamp(
                            configuration.GetValue<int>("Harness:ProbeTimeoutSeconds", 60), 1, 300)))
                        .ConfigureAwait(false);
                    step = scenario.Proof;
                    // A promotion plan is derived only when the service reports the scenario it
                    // ran.
                    if (scenario.Scenario is not null)
                        plan = AppScenarioProofService.PromotionSource(scenario.Scenario, step);
                }
            }
            else
            {
                // The author may return null, which is reported below as
                // invalidProbeAuthorResponse.
                var authored = await author.CreateAsync(input, request, candidates, token).ConfigureAwait(false);
                var timeout = TimeSpan.FromSeconds(Math.Clamp(
                    configuration.GetValue<int>("Harness:ProbeTimeoutSeconds", 60), 1, 300));

                // Shared by the first attempt and the retry so both go through identical routing;
                // unsupported combinations come back as couldNotRun steps instead of exceptions.
                async Task<ProofStep> ExecuteAsync(BehaviourProbePlan executable, BehaviourProbeInput exercised)
                {
                    // The runner is chosen from the kind of the exercised input.
                    if (exercised.Kind == "refactorEquivalence")
                        return await EquivalenceProof.RunAsync(runner, executable, exercised, request, budget,
                            onStream, token, maximum, timeout);
                    // An endpoint probe goes to the endpoint runner, not to the isolated probe runner.
                    if (exercised.Kind is "endpointBehaviour" or "appSmoke")
                    {
                        return endpointRunner is null
                            ? await Step("endpointRunnerUnavailable")
                            : await endpointRunner.RunAsync(executable, exercised, request, budget,
                                onStream, token, maximum, timeout);
                    }

                    // A history search bisects the declared range in scratch worktrees, while the
                    // runner still executes the probe at each revision.
                    if (exercised.Kind == "regression")
                    {
                        // Checks run in this order: a declined probe, then a probe declaring a
                        // server, then a missing range, and only then the bisect; the author's
                        // reason for declining becomes the observed text.
                        if (!string.IsNullOrEmpty(executable.CannotProbeBecause))
                            return await Step("regressionProbeDeclined", executable.CannotProbeBecause);
                        if (executable.Server is not null)
                            return await Step("serverNotAuthorizedForHistoryProbe");
                        if (executable.RegressionRange is not { } range)
                            return await Step("regressionRangeRequired");
                        // Scratch worktrees are keyed by owner task, else session, else the
                        // literal history; the delegate runs the same probe inside each scratch
                        // checkout under the token the bisect passes in.
                        return await new GitHistoryHarness().BisectAsync(
                            root!, request.OwnerTaskId ?? request.SessionId ?? "history",
                            range.GoodRevision, range.BadRevision, executable.Claim,
                            maximum, (scratch, revision, ct) => runner.RunAsync(
                                executable, exercised, request, budget, onStream, ct,
                                maximum, timeout, scratch), token);
                    }
                    // Outside the endpoint path, a probe that declares a server is not run.
                    if (executable.Server is not null)
                        return await Step("serverNotAuthorizedForProofKind");
                    return await runner.RunAsync(executable, exercised, request, budget, onStream, token,
                        maximum, timeout);
                }

                if (authored is not null)
                {
                    // The authored plan is carried into the promotion source: the probe that just
                    // answered is the same probe a later change must continue passing.
                    plan = authored with { Files = authored.Files.ToArray() };
                    // The plan is set before execution, so it stays set even for a couldNotRun
                    // verdict; it is then retained for promotion but not returned as
                    // ExecutedProbe.
                    step = await ExecuteAsync(authored, input);

                    // A probe whose inputs cannot tell the claim holding from it failing certifies
                    // nothing, whichever way it turned out. It gets exactly one further attempt,
                    // told what was wrong; a second indistinguishable attempt is reported as
                    // probeInputsCouldNotDistinguish.
                    if (inputReviewer is not null
                        && input.Kind is "answerBehaviour" or "alreadyDone" or "changeBehaviour" or "refactorEquivalence"
                        && authored.CannotProbeBecause is null && step.HasExecution
                        && step.Verdict is "holds" or "refuted")
                    {
                        // Review is reached only for executed holds or refuted verdicts of the
                        // four listed kinds; a null review, or one saying the inputs distinguish,
                        // leaves the first result untouched.
                        var review = await inputReviewer.ReviewAsync(input, authored, step, request, token)
                            .ConfigureAwait(false);
                        if (review is { CouldDistinguish: false })
                        {
                            // Collects the reviewer's reasons from both attempts for the final
                            // Observed text.
                            var inputRejections = new List<string> { review.Reason };
                            // The retry input carries the rejection reason as extra evidence,
                            // beyond the 16-item cap.
                            var retried = input with
                            {
                                Evidence = input.Evidence.Append(
                                    "A PREVIOUS PROBE RAN BUT ITS INPUTS COULD NOT TELL THE OUTCOMES APART: "
                                    + review.Reason
                                    + "\nChoose inputs where the claim holding and failing give different measured values.").ToArray()
                            };
                            // The retry draws on the same budget; when it refuses, no second probe
                            // is written and the first measurement is what gets marked below.
                            var reauthored = budget.TryAuthor(maximum)
                                ? await author.CreateAsync(retried, request, candidates, token).ConfigureAwait(false)
                                : null;
                            // A re-authored probe that declines to probe is not executed, which
                            // leaves retriedStep null.
                            var retriedStep = reauthored is { CannotProbeBecause: null }
                                ? await ExecuteAsync(reauthored, retried)
                                : null;
                            // The retry is reviewed only when it also produced an executed holds
                            // or refuted verdict; otherwise retriedReview stays null and the retry
                            // cannot replace the first probe.
                            var retriedReview = reauthored is not null && retriedStep is
                                                    { HasExecution: true, Verdict: "holds" or "refuted" }
                                ? await inputReviewer.ReviewAsync(retried, reauthored, retriedStep, request, token)
                                    .ConfigureAwait(false)
                                : null;

                            // Only a second attempt whose inputs are shown to distinguish the outcomes
                            // replaces the probe. Otherwise the step keeps its measurement, is marked
                            // as unable to distinguish, and nothing is promoted.
                            if (retriedReview is { CouldDistinguish: true })
                            {
                                // Plan and step switch to the second attempt only here.
                                plan = reauthored! with { Files = reauthored.Files.ToArray() };
                                step = retriedStep!;
                            }
                            else
                            {
                                if (retriedReview is not null)
                                    inputRejections.Add(retriedReview.Reason);
                                // Uses the retry's step when one exists, otherwise the first. For
                                // example, if the first probe holds, is rejected, and the retry is
                                // refuted and rejected again, the result is couldNotRun with the
                                // retry's observation and both reasons joined by " | ".
                                var rejected = retriedStep ?? step;
                                step = rejected with
                                {
                                    Verdict = "couldNotRun",
                                    Reason = "probeInputsCouldNotDistinguish",
                                    Observed = SecretRedactor.Redact(
                                        rejected.Observed + "\nThe probe's inputs could not tell the outcomes apart: "
                                        + string.Join(" | ", inputRejections), 18_000)
                                };
                                // Clearing the plan keeps an indistinguishable probe from being
                                // retained or returned.
                                plan = null;
                            }
                        }
                    }
                }
                else step = await Step("invalidProbeAuthorResponse");
            }
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Credit exhaustion propagates instead of becoming a couldNotRun step.
            throw;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A cancelled run must not record a measurement.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure, including an OperationCanceledException not raised through this
            // token, becomes probeInfrastructureFailure with the message redacted to 2000
            // characters, and the run still goes on to the explanation.
            logger.LogWarning("Behaviour proof unavailable. taskId={TaskId} reason={Reason}",
                request.OwnerTaskId, SecretRedactor.Redact(exception.Message, 2000));
            step = await Step("probeInfrastructureFailure", SecretRedactor.Redact(exception.Message, 2000));
        }

        string? conclusion = null;
        try
        {
            // The explanation runs for every step that reaches here, couldNotRun included, using
            // the possibly enriched input.
            var explanation = await author.ExplainWithEvidenceAsync(input, request, step, token).ConfigureAwait(false);
            conclusion = explanation?.Answer;
            // Metric claims and evidence ids are attached only when the explanation call succeeds;
            // on failure the step is kept as it was and the conclusion stays null.
            step = step with
            {
                MetricClaims = explanation?.Claims,
                MetricSourceEvidenceIds = input.SourceEvidence.Select(item => item.Id).ToArray()
            };
        }
        catch (ManagedCreditsExhaustedException)
        {
            throw;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation propagates rather than being reported as a missing conclusion.
            throw;
        }
        catch (Exception exception)
        {
            logger.LogWarning("Proof conclusion unavailable. taskId={TaskId} reason={Reason}",
                request.OwnerTaskId, SecretRedactor.Redact(exception.Message, 2000));
        }
        // Retention is keyed by owner task and happens whenever a plan survives, whatever the
        // verdict.
        if (plan is not null) promotionSources?.Retain(request.OwnerTaskId, step, plan);
        // ExecutedProbe is non-null only for an executed holds or refuted verdict, so a plan
        // retained from a couldNotRun step is not exposed to the caller.
        return new(step, conclusion)
        {
            ExecutedProbe = step.HasExecution && step.Verdict is "holds" or "refuted" ? plan : null
        };
    }

    /// <summary>
    /// Yields at most 10 excerpts that share an 18,000-character budget, each capped at 6000
    /// characters. With files of 8000, 8000, 8000 and 500 characters, the first three take 6000
    /// each and end with a truncation marker; the fourth finds remaining at 0 and stops the loop.
    /// </summary>
    internal static IEnumerable<(string Text, ProbeSourceReference Reference)> ReadEvidence(
        string root, IEnumerable<string> paths)
    {
        // Trimming the root and then adding one separator makes the prefix match only paths
        // strictly inside the root: for root /w, /w/a passes while /w2/a and /w itself fail.
        var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var prefix = full + Path.DirectorySeparatorChar;
        var remaining = 18_000;
        var read = 0;
        // Duplicates are removed by a case-insensitive comparison of the raw strings, so a/b and
        // A/B are read once, while a and ./a are both read.
        foreach (var path in paths.Where(path => !string.IsNullOrWhiteSpace(path))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Only produced excerpts count toward the 10, since skipped or failing paths continue
            // without incrementing read.
            if (read >= 10) break;
            string? excerpt = null;
            try
            {
                var absolute = Path.GetFullPath(Path.Combine(root, path));
                // Files outside the root, missing files and files larger than 256 KiB are skipped
                // before any read.
                if (!absolute.StartsWith(prefix, OperatingSystem.IsWindows()
                        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                    || !File.Exists(absolute) || new FileInfo(absolute).Length > 256 * 1024) continue;
                // A symlink, junction or reparse point can make a contained path project an
                // arbitrary file back into model evidence, and then into generated test input.
                // Refuse a path if anything along it - not only the file - is a reparse point.
                var linked = false;
                // Walks from the file up through each parent while the path is at least as long as
                // the prefix, so the root directory itself, one character shorter, is not tested.
                for (var directory = absolute; directory.Length >= prefix.Length;
                     directory = Path.GetDirectoryName(directory))
                {
                    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) { linked = true; break; }
                }
                if (linked) continue;
                var text = File.ReadAllText(absolute);
                // take is the smallest of the text length, 6000 and the remaining budget.
                var take = Math.Min(Math.Min(text.Length, 6000), remaining);
                // A spent budget ends the whole enumeration, while an empty file only skips
                // itself.
                if (remaining <= 0) break;
                if (take <= 0) continue;
                remaining -= take;
                // The excerpt starts with the root-relative path, and redaction is limited to the
                // taken length.
                excerpt = Path.GetRelativePath(root, absolute) + "\n"
                    + SecretRedactor.Redact(text[..take], take)
                    + (text.Length > take ? "\n[excerpt truncated]" : "");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { }
            // The excerpt stays null for paths skipped by the checks or by the filtered IO,
            // permission and argument exceptions; other exception types propagate to the caller.
            if (excerpt is null) continue;
            ++read;
            // The id is a SHA-256 hex digest of the whole excerpt, path header included, so
            // identical excerpts share an id, while the reference keeps the path as it was passed
            // in.
            yield return (excerpt, new ProbeSourceReference(
                "source-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(excerpt))), path));
        }
    }
}
